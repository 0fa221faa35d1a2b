// Stand-in for nopCommerce's WidgetViewComponent: renders a widget zone through the active widget plugins
// that list the zone, invoking each plugin's view component with (widgetZone, additionalData).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Cms;
using Nop.Web.Framework.Components;

namespace Nop.Web.Components
{
    public class RenderWidgetModel
    {
        public Type WidgetViewComponent { get; set; }
        public object WidgetViewComponentArguments { get; set; }
    }

    public class WidgetViewComponent : NopViewComponent
    {
        private readonly IWidgetPluginManager _widgetPluginManager;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;

        public WidgetViewComponent(IWidgetPluginManager widgetPluginManager, IWorkContext workContext, IStoreContext storeContext)
        {
            _widgetPluginManager = widgetPluginManager;
            _workContext = workContext;
            _storeContext = storeContext;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            // Widgets are looked up on every call here, while nopCommerce builds this list through
            // its widget model factory, which caches it per zone, store and customer roles.
            var widgets = await _widgetPluginManager.LoadActivePluginsAsync(await _workContext.GetCurrentCustomerAsync(),
                (await _storeContext.GetCurrentStoreAsync()).Id, widgetZone);
            var model = widgets.Select(widget => new RenderWidgetModel
            {
                WidgetViewComponent = widget.GetWidgetViewComponent(widgetZone),
                WidgetViewComponentArguments = new { widgetZone, additionalData }
            }).Where(widget => widget.WidgetViewComponent != null).ToList();
            if (!model.Any())
                return Content(string.Empty);
            return View(model);
        }
    }
}
