using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;

        public SystemWarningCreatedEventConsumer(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var message = "";
            var testData = new TestDataPlugin();
            if (testData.IsExpired)
            {
                message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Settings.Version.Warning.Expired");
            }
            else if (!testData.IsRegisted)
            {
                message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Settings.Version.Warning.Exist");
            }

            if (string.IsNullOrEmpty(message))
                return;

            eventMessage.SystemWarnings.Add(new SystemWarningModel()
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName + $"：{message}",
                DontEncode = true,
            });
        }
    }
}
