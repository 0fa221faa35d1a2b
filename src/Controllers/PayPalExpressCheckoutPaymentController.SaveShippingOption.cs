/*
 * Turns the shipping choice text that PayPal sends back into the customer's stored shipping
 * selection for the current store, kept in generic customer attributes. The text is expected as
 * Name___Code. A text carrying the SelfPickUpInStore marker is trimmed to start at that marker.
 * When store pickup is enabled, it is resolved against the pickup points of the provider named
 * after the separator, and both a built shipping option and the pickup point are stored. Other
 * texts are matched by exact name, first against the offered options cached on the customer and
 * then against a fresh quote from the provider for the customer's shipping address. The method
 * returns true when it clears the stored selection and false when it stores one or finds no
 * matching pickup point, and a StringBuilder collects a trace written through WriteDebugInfoAsync.
 */
using System.Text;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    /// <summary>
    /// True marks every exit that stores null under the selected option attribute; false marks a
    /// stored selection or an unmatched pickup point. store.Id scopes each attribute read and write
    /// to the current store.
    /// </summary>
    private async Task<bool> SaveSelectedShippingOptionAsync(string shippingoption, IList<ShoppingCartItem> cart)
    {
        Customer customer = await _workContext.GetCurrentCustomerAsync();
        Store store = await _storeContext.GetCurrentStoreAsync();
        StringBuilder stringBuilder = new StringBuilder();
        if (string.IsNullOrEmpty(shippingoption))
        {
            if (_debugMode)
            {
                stringBuilder.AppendLine("Pickup in store: No pickup option selected.");
                await WriteDebugInfoAsync(stringBuilder.ToString());
            }
            // An empty choice is not treated as an error: the previous selection is cleared so an
            // option chosen earlier does not stay attached to the customer.
            await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
            return true;
        }
        stringBuilder.AppendLine(string.Concat("Selected shipping option: ", shippingoption));
        if (shippingoption.Contains("SelfPickUpInStore"))
        {
            // Drops anything before the marker, so 'xSelfPickUpInStoreP1___Prov' becomes
            // 'SelfPickUpInStoreP1___Prov'. Contains and IndexOf are case-sensitive here, unlike
            // the StartsWith check further down.
            shippingoption = shippingoption.Substring(shippingoption.IndexOf("SelfPickUpInStore"));
            stringBuilder.AppendLine(string.Concat("Updated/stripped shipping option name: ", shippingoption));
        }
        // Empty pieces are dropped. 'Ground___X' gives two parts, but 'Ground___' gives one and
        // 'A___B___C' gives three, and both fail the count check. A pickup text therefore must
        // have no separator right after the marker, because that would create a third piece.
        string[] optionParts = shippingoption.Split(new string[1] { "___" }, StringSplitOptions.RemoveEmptyEntries);
        if (optionParts.Length != 2)
        {
            stringBuilder.AppendLine("Couldn't split shipping option. Expected format: 'Name___Code'.");
            await WriteDebugInfoAsync(stringBuilder.ToString());
            await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
            return true;
        }
        string splittedOptionName = optionParts[0];
        // The second part is passed through GetShippingRateComputationMethodSystemNameAsync. Its
        // result, not the raw code, is what the empty check and the provider query below use.
        string convertedCode = await GetShippingRateComputationMethodSystemNameAsync(optionParts[1]);
        string splittedOptionCode = convertedCode;
        stringBuilder.AppendLine(string.Format("Shipping option name: '{0}' code: '{1}' code converted: '{2}'", optionParts[0], optionParts[1], splittedOptionCode));
        if (string.IsNullOrEmpty(splittedOptionName) || string.IsNullOrEmpty(splittedOptionCode))
        {
            stringBuilder.AppendLine("Invalid shipping option received from PayPal.");
            await WriteDebugInfoAsync(stringBuilder.ToString());
            await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
            return true;
        }
        if (_shippingSettings.AllowPickupInStore)
        {
            if (shippingoption.StartsWith("SelfPickUpInStore", StringComparison.InvariantCultureIgnoreCase))
            {
                // 17 is the length of SelfPickUpInStore. So 'SelfPickUpInStoreP1___Prov' leaves
                // 'P1___Prov', which gives pickup point ID 'P1' and provider system name 'Prov'.
                // Unlike the first split, empty pieces are kept here so that a missing ID or
                // provider reaches the emptiness check.
                string[] pickupPoint = shippingoption.Substring(17).Split(new string[1] { "___" }, StringSplitOptions.None);
                if (pickupPoint.Length != 2)
                {
                    stringBuilder.AppendLine("Invalid pickup point option format from PayPal.");
                    await WriteDebugInfoAsync(stringBuilder.ToString());
                    await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                    // Both attributes are cleared so that no half-set pickup selection remains.
                    await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, store.Id);
                    return true;
                }
                if (string.IsNullOrEmpty(pickupPoint[0]) || string.IsNullOrEmpty(pickupPoint[1]))
                {
                    stringBuilder.AppendLine("Invalid pickup point name / ID.");
                    await WriteDebugInfoAsync(stringBuilder.ToString());
                    await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                    await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, store.Id);
                    return true;
                }
                stringBuilder.AppendLine(string.Format("Looking up pickup point ID: {0} provider system name: {1}", pickupPoint[0], pickupPoint[1]));
                IShippingService shippingService = _shippingService;
                IList<ShoppingCartItem> shoppingCart = cart;
                // Pickup points are requested from the named provider using the customer's billing
                // address, and the ID is then matched ignoring case.
                List<PickupPoint> pickupPoints = (await shippingService.GetPickupPointsAsync(shoppingCart, await _customerService.GetCustomerBillingAddressAsync(customer), customer, pickupPoint[1], store.Id)).PickupPoints.ToList();
                PickupPoint selectedPickupPoint = pickupPoints.FirstOrDefault((PickupPoint p) => p.Id.Equals(pickupPoint[0], StringComparison.InvariantCultureIgnoreCase));
                if (selectedPickupPoint == null)
                {
                    await WriteDebugInfoAsync(stringBuilder.ToString());
                    // When no pickup point matches, the trace is written and false is returned
                    // without changing either stored attribute.
                    return false;
                }
                // The option name fills the localized Checkout.PickupPoints.Name format with the
                // point's name. The rate is the point's pickup fee, and the provider is the
                // point's own.
                ShippingOption shippingOption = new ShippingOption
                {
                    Name = string.Format(await _localizationService.GetResourceAsync("Checkout.PickupPoints.Name"), selectedPickupPoint.Name),
                    Rate = selectedPickupPoint.PickupFee,
                    Description = selectedPickupPoint.Description,
                    ShippingRateComputationMethodSystemName = selectedPickupPoint.ProviderSystemName
                };
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, shippingOption, store.Id);
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPickupPointAttribute, selectedPickupPoint, store.Id);
                await WriteDebugInfoAsync(stringBuilder.ToString());
                return false;
            }
            // Pickup is enabled but this is an ordinary option, so any pickup point stored earlier
            // is cleared and cannot stay attached to a delivery choice.
            await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, store.Id);
        }
        ShippingOption selectedOption = null;
        // Options offered to the customer earlier are read back from the customer attribute, so a
        // matching one can be reused without querying the provider again.
        List<ShippingOption> cachedOptions = await _genericAttributeService.GetAttributeAsync<List<ShippingOption>>(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, store.Id);
        if (cachedOptions != null && cachedOptions.Count > 0)
        {
            stringBuilder.AppendLine(string.Format("Got {0} cached shipping options", cachedOptions.Count()));
            foreach (ShippingOption item in cachedOptions)
            {
                stringBuilder.AppendLine(string.Format("Considered option '{0}' by '{1}'", item.Name, item.ShippingRateComputationMethodSystemName));
            }
            // Matching uses the exact, case-sensitive name only, and the first match wins. The
            // code part plays no role in this lookup.
            selectedOption = cachedOptions.Find((ShippingOption item) => item.Name == splittedOptionName);
            if (selectedOption == null)
            {
                stringBuilder.AppendLine("No match found in cached shipping options.");
            }
        }
        if (selectedOption == null)
        {
            stringBuilder.AppendLine("No suitable cached shipping option found. Started a new query with the provider.");
            // A fresh quote needs a shipping address; without one, the selection is cleared and
            // true is returned.
            if (!customer.ShippingAddressId.HasValue)
            {
                await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
                await WriteDebugInfoAsync(stringBuilder.ToString());
                return true;
            }
            IShippingService shippingService = _shippingService;
            IList<ShoppingCartItem> shoppingCart = cart;
            // The converted code is passed as the provider system name so the quote comes from
            // that provider only. The same exact name match is then applied to its results.
            List<ShippingOption> providerOptions = (await shippingService.GetShippingOptionsAsync(shoppingCart, await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.Value), customer, splittedOptionCode, store.Id)).ShippingOptions.ToList();
            stringBuilder.AppendLine(string.Format("Got {0} shipping options from provider", providerOptions.Count()));
            foreach (ShippingOption option in providerOptions)
            {
                stringBuilder.AppendLine(string.Format("Considered option '{0}' by '{1}'", option.Name, option.ShippingRateComputationMethodSystemName));
            }
            selectedOption = providerOptions.Find((ShippingOption item) => item.Name == splittedOptionName);
        }
        if (selectedOption == null)
        {
            stringBuilder.AppendLine("No suitable shipping option found.");
            await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
            await WriteDebugInfoAsync(stringBuilder.ToString());
            return true;
        }
        // The matched option object is stored as it is, with the rate and provider it carried in
        // the cache or the quote.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, selectedOption, store.Id);
        stringBuilder.AppendLine(string.Concat("Coupled shipping option: ", selectedOption.Name));
        await WriteDebugInfoAsync(stringBuilder.ToString());
        return false;
    }
}
