/*
 * The view model for a PayPal order-confirmation page, holding the terms flag, minimum-total
 * warning, shipping methods, pickup points and phone settings.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Models.Checkout;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
public record PayPalConfirmModel : BaseNopModel
{
    /// <summary>
    /// Creates Warnings and ShippingMethods as empty lists so callers can add to them or enumerate
    /// them without null checks.
    /// </summary>
    public PayPalConfirmModel()
    {
        ShippingMethods = new List<CheckoutShippingMethodModel.ShippingMethodModel>();
        Warnings = new List<string>();
    }

    public bool TermsOfServiceOnOrderConfirmPage { get; set; }

    public string MinOrderTotalWarning { get; set; }

    public IList<string> Warnings { get; set; }

    public bool RequiresShipping { get; set; }
    public IList<CheckoutShippingMethodModel.ShippingMethodModel> ShippingMethods { get; set; }
    public bool NotifyCustomerAboutShippingFromMultipleLocations { get; set; }

    /// <summary>
    /// Unlike the lists set up in the constructor, this one stays null until it is assigned.
    /// </summary>
    public IList<CheckoutPickupPointModel> PickupPoints { get; set; }
    public bool AllowPickUpInStore { get; set; }
    public bool PickUpInStore { get; set; }
    public bool PickUpInStoreOnly { get; set; }
    public bool DisplayPickupPointsOnMap { get; set; }
    public string GoogleMapsApiKey { get; set; }

    public string PhoneNumber { get; set; }
    public bool PhoneEnabled { get; set; }
    public bool PhoneRequired { get; set; }
}
