// Stand-in for nopCommerce's admin HomeController: /Admin leads to the plugin list.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace Nop.Web.Areas.Admin.HostControllers
{
    public class HomeController : BaseAdminController
    {
        public IActionResult Index() => RedirectToAction("List", "Plugin");
    }
}
