// Stand-in for nopCommerce's CustomerController and currency selector: "log in as admin", log out (a new guest),
// and the working currency.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Web.Framework.Controllers;
using Nop.Web.Infrastructure;

namespace Nop.Web.Controllers
{
    public class CustomerController : BaseController
    {
        private readonly IWorkContext _workContext;
        private readonly ICustomerService _customerService;
        private readonly ICurrencyService _currencyService;

        public CustomerController(IWorkContext workContext, ICustomerService customerService, ICurrencyService currencyService)
        {
            _workContext = workContext;
            _customerService = customerService;
            _currencyService = currencyService;
        }

        private IActionResult RedirectBack(string returnUrl, string fallbackRoute)
        {
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToRoute(fallbackRoute);
        }

        [HttpGet]
        public IActionResult Login(string returnUrl) => View(model: returnUrl);

        [HttpPost, ActionName("Login")]
        public async Task<IActionResult> LoginAsAdmin(string returnUrl)
        {
            await _workContext.SetCurrentCustomerAsync(await _customerService.GetCustomerByEmailAsync(DataSeeder.AdminEmail));
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            // With no local return URL this stub goes to the admin plugin list, whereas
            // nopCommerce's login goes to the home page.
            return Redirect("~/Admin/Plugin/List");
        }

        public async Task<IActionResult> Logout()
        {
            await _workContext.SetCurrentCustomerAsync();
            return RedirectToRoute("Homepage");
        }

        public async Task<IActionResult> SetCurrency(int customerCurrency, string returnUrl)
        {
            var currency = await _currencyService.GetCurrencyByIdAsync(customerCurrency);
            if (currency != null)
                await _workContext.SetWorkingCurrencyAsync(currency);
            return RedirectBack(returnUrl, "Homepage");
        }
    }
}
