// Stand-in for nopCommerce's admin CommonController: the system warnings page, which publishes
// SystemWarningCreatedEvent so that plugins add their warnings.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Models.Host;

namespace Nop.Web.Areas.Admin.HostControllers
{
    public class CommonController : BaseAdminController
    {
        private readonly IEventPublisher _eventPublisher;

        public CommonController(IEventPublisher eventPublisher)
        {
            _eventPublisher = eventPublisher;
        }

        public async Task<IActionResult> SystemWarnings()
        {
            var systemWarningCreatedEvent = new SystemWarningCreatedEvent();
            // This stub adds one fixed Pass warning in place of the store checks that nopCommerce
            // runs before publishing the event.
            systemWarningCreatedEvent.SystemWarnings.Add(new SystemWarningModel { Level = SystemWarningLevel.Pass, Text = "The host is running." });
            await _eventPublisher.PublishAsync(systemWarningCreatedEvent);
            return View(new SystemWarningsModel { Warnings = systemWarningCreatedEvent.SystemWarnings });
        }
    }
}
