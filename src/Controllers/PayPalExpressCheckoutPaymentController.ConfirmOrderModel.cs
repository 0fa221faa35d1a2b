/*
 * Builds the PayPal order-confirmation model for the current customer's cart. It adds a
 * minimum-order warning, lists the shipping methods from rate providers and pickup-point
 * providers, marks one as selected, and sets the phone-field flags. It also writes customer
 * generic attributes for the current store: the offered shipping options, and the selected option,
 * which falls back to the first listed entry or is cleared when no method applies. Along the way a
 * StringBuilder collects a tag-formatted trace of the stored selection, the offered options and
 * any errors, which is passed to WriteLogAsync just before the final return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Checkout;
using Nop.Services.Configuration;
using Nop.Services.Shipping;
using Nop.Services.Localization;
using Nop.Services.Tax;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Discounts;
using Nop.Services.Messages;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        /// <summary>
        /// Returns a model for the confirm page; callers pass the cart being checked out, and the
        /// method reads and writes customer attributes as a side effect, so calling it again can
        /// change the stored selection.
        /// </summary>
        protected async Task<PayPalConfirmModel> PrepareConfirmOrderModelAsync(IList<ShoppingCartItem> cart)
        {
            // Customer, store and working currency are taken from the request contexts, and all
            // attribute reads and writes below are scoped to this store's id.
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var currency = await _workContext.GetWorkingCurrencyAsync();
            // Either address may be null; a null shipping address turns off the whole shipping
            // section below even when the cart needs shipping.
            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            // The trace text is only written out at the end of the method, so anything appended
            // here is lost if the method returns early or throws.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("<request>");
            var model = new PayPalConfirmModel
            {
                TermsOfServiceOnOrderConfirmPage = _orderSettings.TermsOfServiceOnOrderConfirmPage
            };

            //min order amount validation
            if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
            {
                // The minimum is configured in the primary store currency and converted to the
                // working currency, so the warning shows the same currency as the cart prices.
                var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, currency);
                model.MinOrderTotalWarning = string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false));
            }

            // Both conditions must hold. A cart that needs shipping but has no shipping address
            // skips this block, leaves ShippingMethods empty and so has its stored selection
            // cleared further down.
            model.RequiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) && shippingAddress != null;
            if (model.RequiresShipping)
            {
                // Reads the customer's previously chosen option. It is used only to log and to
                // mark the matching entry, and stays null for a first visit.
                var selectedShippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
                if (selectedShippingOption != null)
                {
                    // The shipping-option-rate element is filled with the computation method
                    // system name, not a price.
                    builder.AppendLine(string.Format(" <selected-shipping-option><shipping-option-name>{0}</shipping-option-name><shipping-option-rate>{1}</shipping-option-rate></selected-shipping-option>", selectedShippingOption.Name, selectedShippingOption.ShippingRateComputationMethodSystemName));
                }

                var selectedShippingPickUpInStore = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
                if (selectedShippingPickUpInStore != null)
                {
                    builder.AppendLine(string.Format(" <selected-shipping-pickUpInStore><id>{0}</id><name>{1}</name></selected-shipping-pickUpInStore>", selectedShippingPickUpInStore.Id, selectedShippingPickUpInStore.Name));
                }

                // Rates are requested for the shipping address, whereas pickup points further down
                // are requested with the billing address.
                var getShippingOptionResponse = await _shippingService.GetShippingOptionsAsync(cart, shippingAddress, customer, storeId: store.Id);
                if (getShippingOptionResponse.Success)
                {
                    builder.AppendLine(" <shipping-options>");

                    // The complete list returned by the providers is stored before any entry is
                    // turned into a view model, replacing whatever offered list was saved earlier.
                    await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, getShippingOptionResponse.ShippingOptions, store.Id);

                    foreach (var shippingOption in getShippingOptionResponse.ShippingOptions)
                    {

                        builder.AppendLine(string.Format("  <shipping-option><shipping-option-name>{0}</shipping-option-name><shipping-option-rate>{1}</shipping-option-rate></shipping-option>", shippingOption.Name, shippingOption.ShippingRateComputationMethodSystemName));

                        var soModel = new CheckoutShippingMethodModel.ShippingMethodModel
                        {
                            Name = shippingOption.Name,
                            Description = shippingOption.Description,
                            ShippingRateComputationMethodSystemName = shippingOption.ShippingRateComputationMethodSystemName,
                            ShippingOption = shippingOption
                        };

                        //adjust rate
                        var (shippingTotal, _) = await _orderTotalCalculationService.AdjustShippingRateAsync(shippingOption.Rate, cart);

                        // The adjusted rate is passed through tax rules for this customer and then
                        // converted to the working currency. Tax and currency are applied only for
                        // display, while ShippingOption keeps its untaxed primary-currency rate.
                        var (rateBase, _) = await _taxService.GetShippingPriceAsync(shippingTotal, customer);
                        var rate = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(rateBase, currency);
                        soModel.Fee = await _priceFormatter.FormatShippingPriceAsync(rate, true);
                        // A zero rate shows an empty fee instead of a formatted zero amount.
                        if (rate == decimal.Zero)
                        {
                            soModel.Fee = "";
                        }

                        // An entry is preselected only when both the option name and the system
                        // name match the stored selection, ignoring case; an empty value on either
                        // side prevents a match. For example, stored "Ground" with system name
                        // "Shipping.FixedByWeightByTotal" matches an offered "ground" with the
                        // same system name in lower case.
                        if (selectedShippingOption != null &&
                            !string.IsNullOrEmpty(selectedShippingOption.Name) &&
                            !string.IsNullOrEmpty(soModel.Name) &&
                            selectedShippingOption.Name.Equals(soModel.Name, StringComparison.InvariantCultureIgnoreCase) &&
                            !string.IsNullOrEmpty(selectedShippingOption.ShippingRateComputationMethodSystemName) &&
                            !string.IsNullOrEmpty(soModel.ShippingRateComputationMethodSystemName) &&
                            selectedShippingOption.ShippingRateComputationMethodSystemName.Equals(soModel.ShippingRateComputationMethodSystemName, StringComparison.InvariantCultureIgnoreCase))
                            soModel.Selected = true;

                        model.ShippingMethods.Add(soModel);
                    }
                }
                else
                {
                    // On failure no rate entries are added; each error goes to both the page
                    // warnings and the trace.
                    foreach (var error in getShippingOptionResponse.Errors)
                    {
                        model.Warnings.Add(error);
                        builder.AppendLine(" <error-occurred>" + error);
                    }
                }

                //pickup in stores
                model.AllowPickUpInStore = _shippingSettings.AllowPickupInStore;
                // Pickup entries are built only when the store setting allows pickup; the map flag
                // and key are copied only in that case.
                if (model.AllowPickUpInStore)
                {
                    model.DisplayPickupPointsOnMap = _shippingSettings.DisplayPickupPointsOnMap;
                    model.GoogleMapsApiKey = _shippingSettings.GoogleMapsApiKey;

                    // With no active pickup providers the point lookup is skipped, but the
                    // shipping-plugin check below still runs.
                    var pickupPointProviders = await _pickupPluginManager.LoadActivePluginsAsync(customer, store.Id);
                    if (pickupPointProviders.Any())
                    {
                        var pickupPointsResponse = await _shippingService.GetPickupPointsAsync(cart, billingAddress, customer, storeId: store.Id);
                        if (pickupPointsResponse.Success)
                        {
                            foreach (var point in pickupPointsResponse.PickupPoints)
                            {
                                // A country code with no matching country yields an empty country
                                // name instead of failing.
                                var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(point.CountryCode);
                                var pickupPointModel = new CheckoutPickupPointModel
                                {
                                    Id = point.Id,
                                    Name = point.Name,
                                    Description = point.Description,
                                    ProviderSystemName = point.ProviderSystemName,
                                    Address = point.Address,
                                    City = point.City,
                                    CountryName = country != null ? country.Name : string.Empty,
                                    ZipPostalCode = point.ZipPostalCode,
                                    Latitude = point.Latitude,
                                    Longitude = point.Longitude,
                                    OpeningHours = point.OpeningHours
                                };

                                // The fee is taxed, converted and formatted only when positive; a
                                // zero fee leaves PickupFee unset, so the entry's Fee is unset
                                // too.
                                if (point.PickupFee > decimal.Zero)
                                {
                                    var (pickupFeeBase, _) = await _taxService.GetShippingPriceAsync(point.PickupFee, customer);
                                    var pickupFee = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(pickupFeeBase, currency);
                                    pickupPointModel.PickupFee = await _priceFormatter.FormatShippingPriceAsync(pickupFee, true);
                                }

                                // Each point becomes its own ShippingOption whose system name
                                // joins the pickup prefix to a string formatted from the point id
                                // and provider name. Its Rate stays the raw fee before tax and
                                // conversion.
                                var soModel = new ShippingOption
                                {
                                    Name = pickupPointModel.Name,
                                    Description = pickupPointModel.Description,
                                    Rate = point.PickupFee,
                                    ShippingRateComputationMethodSystemName = $"{PayPalDefaults.PickupPointsSystemNamePrefix}___{string.Format(PayPalDefaults.PickupPointsShippingOptionDescription, pickupPointModel.Id, pickupPointModel.ProviderSystemName)}",
                                };

                                // Pickup entries go into the same shipping-options trace section
                                // as rate-provider entries.
                                builder.AppendLine(string.Format("  <shipping-option><shipping-option-name>{0}</shipping-option-name><shipping-option-rate>{1}</shipping-option-rate></shipping-option>", soModel.Name, soModel.ShippingRateComputationMethodSystemName));

                                //the model
                                var shippingMethodModel = new CheckoutShippingMethodModel.ShippingMethodModel
                                {
                                    Name = soModel.Name,
                                    Description = soModel.Description,
                                    ShippingRateComputationMethodSystemName = soModel.ShippingRateComputationMethodSystemName,
                                    ShippingOption = soModel,
                                    Fee = pickupPointModel.PickupFee
                                };

                                //is selected?
                                if (selectedShippingOption != null &&
                                    selectedShippingPickUpInStore != null &&
                                    selectedShippingPickUpInStore.Id == pickupPointModel.Id &&
                                    !string.IsNullOrEmpty(selectedShippingOption.ShippingRateComputationMethodSystemName) &&
                                    !string.IsNullOrEmpty(pickupPointModel.ProviderSystemName) &&
                                    selectedShippingOption.ShippingRateComputationMethodSystemName.Equals(pickupPointModel.ProviderSystemName, StringComparison.InvariantCultureIgnoreCase))
                                    shippingMethodModel.Selected = true;

                                // Pickup entries are appended after all rate-provider entries, so
                                // the first-entry fallback below picks a rate-provider option
                                // whenever one was offered.
                                model.ShippingMethods.Add(shippingMethodModel);
                            }
                        }
                        else
                        {
                            // Pickup errors reach only the page warnings and are not written to
                            // the trace.
                            foreach (var error in pickupPointsResponse.Errors)
                            {
                                model.Warnings.Add(error);
                            }
                        }
                    }

                    // With no active rate-computation plugins the page switches to pickup only and
                    // returns at once. That return skips the first-entry fallback, the
                    // multiple-locations flag, the attribute clearing, the phone fields and the
                    // trace log.
                    var shippingMethods = await _shippingPluginManager.LoadActivePluginsAsync(customer, store.Id);
                    if (!shippingMethods.Any())
                    {
                        // Both "not allowed" warnings are added only when neither rate plugins nor
                        // pickup providers are active.
                        if (!pickupPointProviders.Any())
                        {
                            model.Warnings.Add(await _localizationService.GetResourceAsync("Checkout.ShippingIsNotAllowed"));
                            model.Warnings.Add(await _localizationService.GetResourceAsync("Checkout.PickUpInStoreIsNotAllowed"));
                        }
                        model.PickUpInStoreOnly = true;
                        model.PickUpInStore = true;

                        return model;
                    }

                }

                //if no shipping method is selected, then select the first one
                if (model.ShippingMethods.FirstOrDefault(so => so.Selected) == null)
                {
                    // When nothing matched the stored selection, the first entry is marked and
                    // saved as the selection, so the stored attribute agrees with what the page
                    // shows.
                    var firstShippingMethod = model.ShippingMethods.FirstOrDefault();
                    if (firstShippingMethod != null)
                    {
                        firstShippingMethod.Selected = true;
                        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, firstShippingMethod.ShippingOption, store.Id);
                    }
                }

                // Uses the rate response from above even when it failed; the flag is copied only
                // when the setting is on.
                if (_shippingSettings.NotifyCustomerAboutShippingFromMultipleLocations)
                    model.NotifyCustomerAboutShippingFromMultipleLocations = getShippingOptionResponse.ShippingFromMultipleLocations;
            }

            // The requirement check here looks only at the cart, not the address. The stored
            // selection is cleared when no shipping is needed or no method could be listed, so a
            // stale choice is not carried into the order.
            if (!(await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart)) || !model.ShippingMethods.Any())
            {
                await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
            }

            //phone number
            if (billingAddress != null && string.IsNullOrWhiteSpace(billingAddress.PhoneNumber))
            {
                // These fields are set only when a billing address exists and its phone is blank.
                // Otherwise they keep the model's defaults, and PhoneRequired stays at its default
                // unless phones are enabled.
                model.PhoneNumber = "";
                model.PhoneEnabled = _addressSettings.PhoneEnabled;
                if (_addressSettings.PhoneEnabled)
                {
                    model.PhoneRequired = _addressSettings.PhoneRequired;
                }
            }

            // The trace is written only on this path, after all shipping and pickup steps have
            // appended to it.
            await WriteLogAsync(builder.ToString());

            return model;
        }
    }
}
