// Stand-in for the parts of nopCommerce's Nop.Web (public and admin area) that the plugin uses.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base of the admin area's controllers: the area route and the admin check.</summary>
    [Area(AreaNames.ADMIN)]
    [AuthorizeAdmin]
    public abstract class BaseAdminController : BaseController
    {
    }

    public class AuthorizeAdminAttribute : TypeFilterAttribute
    {
        public AuthorizeAdminAttribute() : base(typeof(AuthorizeAdminFilter))
        {
        }

        private class AuthorizeAdminFilter : Microsoft.AspNetCore.Mvc.Filters.IAsyncAuthorizationFilter
        {
            private readonly Nop.Core.IWorkContext _workContext;

            public AuthorizeAdminFilter(Nop.Core.IWorkContext workContext) => _workContext = workContext;

            public async Task OnAuthorizationAsync(Microsoft.AspNetCore.Mvc.Filters.AuthorizationFilterContext context)
            {
                // Unlike nopCommerce, whose admin filter checks the admin-panel access permission
                // through the permission service and answers with a challenge, this stub only
                // reads the current customer's IsAdmin flag and sets a plain 403 result.
                if (!(await _workContext.GetCurrentCustomerAsync()).IsAdmin)
                    context.Result = new StatusCodeResult(403);
            }
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass = 0,
        Recommendation = 5,
        CopyrightRemovalKey = 7,
        Warning = 10,
        Fail = 15
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin's system warnings are prepared.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Models.Catalog
{
    public record ProductDetailsModel : BaseNopModel
    {
        public int Id { get; set; }

        public record AddToCartModel : BaseNopModel
        {
            public int ProductId { get; set; }
        }
    }
}

namespace Nop.Web.Models.Checkout
{
    public record CheckoutShippingMethodModel : BaseNopModel
    {
        public record ShippingMethodModel : BaseNopModel
        {
            public string ShippingRateComputationMethodSystemName { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Fee { get; set; }
            public decimal Rate { get; set; }
            public int DisplayOrder { get; set; }
            public bool Selected { get; set; }
            public Nop.Core.Domain.Shipping.ShippingOption ShippingOption { get; set; }
        }
    }

    public record CheckoutPickupPointModel : BaseNopModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProviderSystemName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string StateName { get; set; }
        public string CountryName { get; set; }
        public string ZipPostalCode { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string PickupFee { get; set; }
        public string OpeningHours { get; set; }
    }
}
