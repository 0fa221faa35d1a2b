/*
 * Appends the plugin's licence message to the system warnings carried by each
 * SystemWarningCreatedEvent, but only when the plugin reports one.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout;
/// <summary>
/// Represents plugin event consumer
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    /// <summary>
    /// Handle event
    /// </summary>
    /// <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        // The message is fetched anew on every event, because this consumer caches nothing.
        var warning = await _plugin.GetMessageAboutLicenceAsync();

        // A null or empty message means there is nothing to report, so the warnings list is left
        // untouched.
        if (string.IsNullOrEmpty(warning))
            return;

        //add warning message
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName}: {warning}",
            DontEncode = true
        });
    }
}
