using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Models;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Checkout;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {

        private async Task<PayPalConfirmModel> PrepareConfirmOrderModelAsync(IList<ShoppingCartItem> cart)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var currency = await _workContext.GetWorkingCurrencyAsync();

            var sb = new StringBuilder();
            sb.AppendLine("PayPalExpressCheckout.PaymentInfo.End");
            var model = new PayPalConfirmModel
            {
                TermsOfServiceOnOrderConfirmPage = _orderSettings.TermsOfServiceOnOrderConfirmPage
            };
            //min order total validation
            if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
            {
                var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, currency);
                model.MinOrderTotalWarning = string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false));
            }

            //shipping info
            model.RequiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) 
                                     && customer.ShippingAddressId.HasValue;

            if (model.RequiresShipping)
            {
                //selected shipping option
                var selectedShippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
                if (selectedShippingOption != null)
                {
                    sb.AppendLine(string.Format("PayPalExpressCheckout.PaymentInfo.ShippingOption", selectedShippingOption.Name, selectedShippingOption.ShippingRateComputationMethodSystemName));
                }

                //add selected pickup point
                var selectedPickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
                if (selectedPickupPoint != null)
                {
                    sb.AppendLine(string.Format("PayPalExpressCheckout.PaymentInfo.PickupPoint", selectedPickupPoint.Id, selectedPickupPoint.Name));
                }
                
                //shipping options
                var getShippingOptionResponse = await _shippingService
                    .GetShippingOptionsAsync(cart, await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.Value), customer, storeId: store.Id);
                if (getShippingOptionResponse.Success)
                {
                    //add offered shipping options
                    sb.AppendLine("PayPalExpressCheckout.PaymentInfo.OfferedShippingOptions"); 
                    await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, getShippingOptionResponse.ShippingOptions, store.Id);
                    foreach (var shippingOption in getShippingOptionResponse.ShippingOptions)
                    {
                        sb.AppendLine(string.Format("PayPalExpressCheckout.PaymentInfo.ShippingOption", shippingOption.Name, shippingOption.ShippingRateComputationMethodSystemName));
                        var soModel = new CheckoutShippingMethodModel.ShippingMethodModel
                        {
                            Name = shippingOption.Name,
                            Description = shippingOption.Description,
                            ShippingRateComputationMethodSystemName = shippingOption.ShippingRateComputationMethodSystemName,
                            ShippingOption = shippingOption
                        };
                        //adjust rate
                        var (shippingTotal, _) = await _orderTotalCalculationService.AdjustShippingRateAsync(shippingOption.Rate, cart);
                        var (rate, _) = await _taxService.GetShippingPriceAsync(shippingTotal, customer);
                        var rateConvertedToPrimaryStoreCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(rate, currency);
                        soModel.Fee = await _priceFormatter.FormatShippingPriceAsync(rateConvertedToPrimaryStoreCurrency, true);
                        if (rateConvertedToPrimaryStoreCurrency == decimal.Zero)
                            soModel.Fee = "Checkout.ShippingMethods.Free";

                        if (selectedShippingOption != null && !string.IsNullOrEmpty(selectedShippingOption.Name) &&
                            !string.IsNullOrEmpty(soModel.Name) &&
                            selectedShippingOption.Name.Equals(soModel.Name, StringComparison.InvariantCultureIgnoreCase) &&
                            !string.IsNullOrEmpty(selectedShippingOption.ShippingRateComputationMethodSystemName) &&
                            !string.IsNullOrEmpty(soModel.ShippingRateComputationMethodSystemName) &&
                            selectedShippingOption.ShippingRateComputationMethodSystemName.Equals(soModel.ShippingRateComputationMethodSystemName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            soModel.Selected = true;
                        }
                        model.ShippingMethods.Add(soModel);
                    }
                }
                else
                {
                    foreach (var errorOption in getShippingOptionResponse.Errors)
                    {
                        model.Warnings.Add(errorOption);
                        sb.AppendLine("PayPalExpressCheckout.PaymentInfo.ShippingOptionError" + errorOption);
                    }
                }
                //pickup in store?
                if (_shippingSettings.AllowPickupInStore)
                {
                    model.AllowPickUpInStore = true;
                    model.DisplayPickupPointsOnMap = _shippingSettings.DisplayPickupPointsOnMap;
                    model.GoogleMapsApiKey = _shippingSettings.GoogleMapsApiKey;

                    var pickupPointProviders = await _pickupPluginManager.LoadActivePluginsAsync(customer, store.Id);
                    if (pickupPointProviders.Any())
                    {
                        var pickupPointsResponse = await _shippingService.GetPickupPointsAsync(cart,
                            await _customerService.GetCustomerBillingAddressAsync(customer), customer, storeId: store.Id);

                        if (pickupPointsResponse.Success)
                        {
                            foreach (var point in pickupPointsResponse.PickupPoints)
                            {
                                var country =
                                    await _countryService.GetCountryByTwoLetterIsoCodeAsync(point.CountryCode);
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
                                if (point.PickupFee > decimal.Zero)
                                {
                                    var (pickupFeeInPrimaryStoreCurrency, _) =
                                        await _taxService.GetShippingPriceAsync(point.PickupFee, customer);
                                    var pickupFee = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                                        pickupFeeInPrimaryStoreCurrency, currency);
                                    pickupPointModel.PickupFee =
                                        await _priceFormatter.FormatShippingPriceAsync(pickupFee, true);
                                }

                                var so = new ShippingOption
                                {
                                    Name = pickupPointModel.Name,
                                    Description = pickupPointModel.Description,
                                    Rate = point.PickupFee,
                                    ShippingRateComputationMethodSystemName = "PickupPoints" +
                                                                              $"({pickupPointModel.Id},{pickupPointModel.ProviderSystemName})"
                                };
                                sb.AppendLine(string.Format("PayPalExpressCheckout.PaymentInfo.ShippingOption", so.Name, so.ShippingRateComputationMethodSystemName));
                                var soModel = new CheckoutShippingMethodModel.ShippingMethodModel
                                {
                                    Name = so.Name,
                                    Description = so.Description,
                                    ShippingRateComputationMethodSystemName = so.ShippingRateComputationMethodSystemName,
                                    ShippingOption = so,
                                    Fee = pickupPointModel.PickupFee
                                };

                                if (selectedShippingOption != null && selectedPickupPoint != null && selectedPickupPoint.Id == pickupPointModel.Id 
                                    && !string.IsNullOrEmpty(selectedShippingOption.ShippingRateComputationMethodSystemName) &&
                                    !string.IsNullOrEmpty(pickupPointModel.ProviderSystemName) &&
                                    selectedShippingOption.ShippingRateComputationMethodSystemName.Equals(pickupPointModel.ProviderSystemName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    soModel.Selected = true;
                                }
                                model.ShippingMethods.Add(soModel);
                            }
                        }
                        else
                        {
                            foreach (var errorOption in pickupPointsResponse.Errors)
                            {
                                model.Warnings.Add(errorOption);
                            }
                        }
                    }

                    //no active pickup point providers
                    var pickupPointProviders2 = await _pickupPluginManager.LoadActivePluginsAsync(customer, store.Id);
                    if (!pickupPointProviders2.Any())
                    {
                        if (!pickupPointProviders.Any())
                        {
                            model.Warnings.Add(await _localizationService.GetResourceAsync("Checkout.ShippingMethods.ErrorModule"));
                            model.Warnings.Add(await _localizationService.GetResourceAsync("Checkout.ShippingMethods.NoPickupPoints"));
                        }
                        model.PickUpInStoreOnly = true;
                        model.PickUpInStore = true;
                        return model;
                    }
                }
                //select the first shipping method when none is selected
                if (model.ShippingMethods.FirstOrDefault(so => so.Selected) == null)
                {
                    var firstShippingMethod = model.ShippingMethods.FirstOrDefault();
                    if(firstShippingMethod!=null) firstShippingMethod.Selected = true;
                    await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, firstShippingMethod?.ShippingOption, store.Id);
                }
                //notify about shipping from multiple locations
                if (_shippingSettings.NotifyCustomerAboutShippingFromMultipleLocations)
                {
                    model.NotifyCustomerAboutShippingFromMultipleLocations = getShippingOptionResponse.ShippingFromMultipleLocations;
                }
            }

            if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) || model.ShippingMethods.Count == 0)
            {
                await _genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
            }
            await LogInfoAsync(sb.ToString());
            return model;
        }
    }
}
