using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        #region Methods

        [HttpPost]
        [NonAction]
        public async Task<IActionResult> CreatePayment(bool IsCheckout, bool useRewardPoints = false,
            string jsonFormData = "")
        {
            var customer = await v.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            if (ag)
                await LogAsync($"CreatePayment CustomerId:{customer.Id}, IsCheckout: {IsCheckout}, useRewardPoints: {useRewardPoints}, jsonFormData: {jsonFormData}");

            //validation
            var cart =
                await r.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            if (!cart.Any())
            {
                var message = await aau.GetResourceAsync("Checkout.EmptyShoppingCart");
                return Json(new GenericJsonResult<string>(message));
            }

            foreach (var sci in cart)
            {
                var product = await aam.GetProductByIdAsync(sci.ProductId);

                var itemWarnings = await r.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType, product, sci.StoreId,
                    sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc, sci.Quantity, false, sci.Id);

                if (itemWarnings.Any())
                    return Json(new GenericJsonResult<string>($"{product.Name}: {string.Join(" ", itemWarnings)}"));
            }

            if (!IsCheckout)
            {
                //parse form
                var dictionary = new Dictionary<string, StringValues>();
                var formValues = (jsonFormData ?? "").TrimEnd('&').Split('&');
                foreach (var x in formValues)
                {
                    if (!string.IsNullOrWhiteSpace(x) && x.Contains("="))
                    {
                        var keyValue = x.Split('=');
                        if (!dictionary.ContainsKey(keyValue[0]))
                        {
                            if (keyValue.Count() > 1)
                            {
                                dictionary.Add(keyValue[0], WebUtility.UrlDecode(keyValue[1]));
                            }
                            else
                            {
                                dictionary.Add(keyValue[0], "");
                            }
                        }
                        else if (keyValue.Count() > 1)
                        {
                            dictionary[keyValue[0]] = StringValues.Concat(dictionary[keyValue[0]], WebUtility.UrlDecode(keyValue[1]));
                        }
                    }
                }

                var form = new FormCollection(dictionary);

                if (ag)
                {
                    var builder = new StringBuilder();

                    builder.AppendLine("--- Form keys ---");
                    foreach (var key in form.Keys)
                    {
                        builder.AppendLine($"{key}: {form[key]}");
                    }

                    await LogAsync(builder.ToString());
                }

                //save checkout attributes
                if (form.Any())
                    await ParseAndSaveCheckoutAttributesAsync(cart, form);

                var attributesXml = await m.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
                var scWarnings = await r.GetShoppingCartWarningsAsync(cart, attributesXml, true);
                if (scWarnings.Any())
                    return Json(new GenericJsonResult<string>(string.Join("\n", scWarnings.ToArray())));
            }
            else
            {
                if (_rewardPointsSettings.Enabled)
                {
                    await m.SaveAttributeAsync(customer,
                        NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute,
                        useRewardPoints,
                        store.Id);
                }
            }

            if (await aao.IsGuestAsync(customer))
            {
                //ensure that customer is in guest checkout mode
                var isDownloadableProducts = ad.RequireRegistrationForDownloadableProducts &&
                    await aam.HasAnyDownloadableProductAsync(cart.Select(ci => ci.ProductId).ToArray());

                if (!ab.AnonymousCheckoutAllowed)
                {
                    var message = await aau.GetResourceAsync("PayPalExpressCheckout.AnomymousNotAllowed");
                    return Json(new GenericJsonResult<string>(message));
                }

                if (isDownloadableProducts)
                {
                    var message = await aau.GetResourceAsync("PayPalExpressCheckout.Products.RequiredRegister");
                    return Json(new GenericJsonResult<string>(message));
                }
            }

            //min order subtotal
            if (!await aat.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                var minOrderSubtotalAmount = await n.ConvertFromPrimaryStoreCurrencyAsync(ab.MinOrderSubtotalAmount, await v.GetWorkingCurrencyAsync());
                var message = string.Format(await aau.GetResourceAsync("Checkout.MinOrderSubtotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false));
                return Json(new GenericJsonResult<string>(message));
            }

            //save as selected payment method
            await m.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            //create new payment
            var cartTotal = await q.GetShoppingCartAllTotalsAsync(cart);
            if (cartTotal.Item2 == decimal.Zero)
            {
                var message = string.Format(await aau.GetResourceAsync("PayPalExpressCheckout.RecurringCartZeroTotal"));
                return Json(new GenericJsonResult<string>(message));
            }

            //custom shopping cart request
            var paypalPaymentRequest = new PayPalPaymentRequest()
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                OrderGuid = Guid.NewGuid(),
                OrderTotal = cartTotal.Item2,
                UseNopShippingAddress = IsCheckout,
                UseNopBillingAddress = IsCheckout
            };

            var paymentID = "";
            var warnings = new List<string>();

            try
            {
                PayPalPaymentResult paypalResult = null;

                //recurring cart
                if (await r.ShoppingCartIsRecurringAsync(cart))
                {
                    var recurringCycleInfo = await r.GetRecurringCycleInfoAsync(cart);
                    if (!string.IsNullOrEmpty(recurringCycleInfo.error))
                    {
                        throw new NopException(recurringCycleInfo.error);
                    }

                    paypalPaymentRequest.RecurringCycleLength = recurringCycleInfo.cycleLength;
                    paypalPaymentRequest.RecurringCyclePeriod = recurringCycleInfo.cyclePeriod;
                    paypalPaymentRequest.RecurringTotalCycles = recurringCycleInfo.totalCycles;
                    paypalResult = await aav.CreateRecurringPaymentAsync(paypalPaymentRequest);
                }
                else
                {
                    paypalResult = await aav.CreatePaymentAsync(paypalPaymentRequest);
                }

                if (IsCheckout && !paypalResult.Success)
                {
                    paypalPaymentRequest.UseNopShippingAddress = false;
                    paypalPaymentRequest.UseNopBillingAddress = false;

                    if (await r.ShoppingCartIsRecurringAsync(cart))
                    {
                        paypalResult = await aav.CreateRecurringPaymentAsync(paypalPaymentRequest);
                    }
                    else
                    {
                        paypalResult = await aav.CreatePaymentAsync(paypalPaymentRequest);
                    }
                }

                if (paypalResult != null)
                {
                    paymentID = paypalResult.TransactionId ?? paypalResult.Token;

                    if (!paypalResult.Success)
                    {
                        foreach (var error in paypalResult.Errors)
                        {
                            warnings.Add(string.Format(await aau.GetResourceAsync("Plugins.MelveVo.PayPalExpressCheckout.Fields.Error"), error));
                        }
                    }
                }
            }
            catch (NopException ex)
            {
                warnings.Add(ex.Message);
            }
            catch (Exception ex)
            {
                warnings.Add(ex.Message);
            }

            if (string.IsNullOrWhiteSpace(paymentID) && warnings.Count == 0)
                warnings.Add(string.Format(await aau.GetResourceAsync("PayPalExpressCheckout.PaypalFailure")));

            if (warnings.Count > 0)
                return Json(new GenericJsonResult<string>(string.Join("\n", warnings.ToArray())));

            return Json(new SuccessJsonResult<string>(paymentID));
        }

        #endregion
    }
}
