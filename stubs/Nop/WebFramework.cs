// Stand-in for nopCommerce's Nop.Web.Framework and the Nop.Web types the plugin uses: base controllers,
// view component base, filters and attributes, model bases, route providers, widget zones, theme context.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// nopCommerce's AccessDeniedView redirects to the access-denied page of the security
        /// controller; this stub returns a bare 403 status instead.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(403);

        protected virtual async Task<string> RenderViewComponentToStringAsync(Type componentType, object arguments = null) // payment controller
        {
            var helper = HttpContext.RequestServices.GetRequiredService<IViewComponentHelper>();
            var viewContext = new ViewContext(ControllerContext, new NullView(), ViewData, TempData, TextWriter.Null, new HtmlHelperOptions());
            (helper as IViewContextAware)?.Contextualize(viewContext);
            var content = await helper.InvokeAsync(componentType, arguments);
            await using var writer = new StringWriter();
            content.WriteTo(writer, System.Text.Encodings.Web.HtmlEncoder.Default);
            return writer.ToString();
        }

        private class NullView : Microsoft.AspNetCore.Mvc.ViewEngines.IView // payment controller
        {
            public string Path => string.Empty;
            public Task RenderAsync(ViewContext context) => Task.CompletedTask;
        }
    }

    public abstract class BasePluginController : BaseController
    {
    }

    public abstract class BasePaymentController : BasePluginController
    {
    }

    /// <summary>Accepts a POST only when the form holds one of the given button names.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        /// <summary>
        /// Only an exact, case-insensitive key match counts here, and the field's value is never
        /// read; nopCommerce's attribute also offers a starts-with match and by default wants the
        /// named field to carry a value.
        /// </summary>
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!request.HasFormContentType)
                return false;
            return _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Checks that the current customer holds the named permission.</summary>
    public class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            Arguments = new object[] { permissionSystemName };
        }

        private class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            private readonly string _permission;
            private readonly IPermissionService _permissionService;

            public CheckPermissionFilter(string permission, IPermissionService permissionService)
            {
                _permission = permission;
                _permissionService = permissionService;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (!await _permissionService.AuthorizeAsync(_permission))
                    context.Result = new StatusCodeResult(403);
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name taken from a locale resource.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
        public Dictionary<string, string> CustomProperties { get; set; } = new();
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Cache
{
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        /// <summary>
        /// nopCommerce's version first publishes a model-prepared event when the model is a
        /// BaseNopModel; this stub passes straight to ViewComponent.View, so no event handler sees
        /// the model.
        /// </summary>
        public new ViewViewComponentResult View<TModel>(string viewName, TModel model) => base.View(viewName, model);

        public Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) =>
            Task.FromResult<IViewComponentResult>(base.View(viewName, model));
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>The language part of a route: empty unless SEO-friendly language URLs are on (they are not here).</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string ProductDetailsAddInfo => "productdetails_add_info";
        public static string ProductDetailsBottom => "productdetails_bottom";
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
        public static string OpCheckoutPaymentMethodBottom => "op_checkout_payment_method_bottom";
        public static string CheckoutPaymentMethodBottom => "checkout_payment_method_bottom";
        public static string CheckoutBillingAddressBottom => "checkout_billing_address_bottom";
        public static string OrderSummaryContentBefore => "order_summary_content_before";
        public static string OrderSummaryContentAfter => "order_summary_content_after";
        public static string ProductBoxAddinfoBefore => "productbox_addinfo_before";
        public static string ProductBoxAddinfoAfter => "productbox_addinfo_after";
    }
}

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }
}

namespace Nop.Web.Infrastructure
{
}
