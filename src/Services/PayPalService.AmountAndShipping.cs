/*
 * Builds the amounts and shipping choices sent to PayPal and maps PayPal status strings back to
 * nopCommerce payment statuses. BuildOrderAmountAsync takes shipping, tax, item and discount
 * totals from the cart, reconciles them with the store's discounted order total and writes the
 * result into the request. The shipping helpers compute the offered options, store them as
 * customer attributes, choose a selected option and turn the list into PayPal options.
 * ReversePaymentAsync undoes a payment by refund, void or cancel, and the two status methods
 * translate PayPal state strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    public partial class PayPalService : IPayPalService
    {
        #region Methods

        /// <summary>
        /// Changes items in place: negative-priced lines are removed and a Discount line may be
        /// added. paymentRequest.OrderTotal is overwritten so that it equals item total plus
        /// shipping plus tax minus discount.
        /// </summary>
        protected async Task<PayPalAmountWithBreakdown> BuildOrderAmountAsync(
            PayPalPaymentRequest paymentRequest,
            IList<ShoppingCartItem> shoppingCart,
            List<PayPalItemInternal> items,
            Currency currency,
            bool supportMultiCurrency)
        {
            // A null currency gives a null code, which is passed on to RoundMoney, FormatMoney and
            // the returned amount.
            var currencyCode = currency?.CurrencyCode;

            //shipping, tax
            var shippingTotalResult = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(shoppingCart, false);
            // A null shipping total counts as zero.
            var shippingTotal = shippingTotalResult.shippingTotal ?? decimal.Zero;

            var taxTotal = (await _orderTotalCalculationService.GetTaxTotalAsync(shoppingCart, true)).taxTotal;

            if (_showDebugInfo)
                await LogAsync($"ShoppingCart amounts: order total: {paymentRequest.OrderTotal}, taxTotal: {taxTotal}, shipping: {shippingTotal}");

            // Shipping and tax are converted from the primary store currency only when
            // multi-currency is supported; otherwise they stay as calculated.
            if (supportMultiCurrency)
            {
                shippingTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shippingTotal, currency);
                taxTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(taxTotal, currency);
            }

            // Shipping and tax are rounded before they are summed, so the totals below use the
            // same values that are later formatted.
            shippingTotal = PayPalExpressCheckoutDefaults.RoundMoney(shippingTotal, currencyCode);
            taxTotal = PayPalExpressCheckoutDefaults.RoundMoney(taxTotal, currencyCode);

            //negative-priced items are moved into the discount total
            var discountTotal = -items
                .Where(item => ParseMoney(item.Price) < decimal.Zero)
                .Sum(item => ParseMoney(item.Price) * ParseMoney(item.Quantity));
            // The negative lines are removed only after their sum has been captured. For example,
            // a line at -5.00 with quantity 2 gives discountTotal 10.00 and then leaves the list.
            items.RemoveAll(item => ParseMoney(item.Price) < decimal.Zero);

            //order total
            var itemTotal = items.Sum(item => ParseMoney(item.Price) * ParseMoney(item.Quantity));

            // Item2 is taken as the order total with discounts. When it is present, it replaces
            // the discount derived from the negative lines.
            var orderTotalWithDiscounts = (await _orderTotalCalculationPayPalService.GetShoppingCartAllTotalsAsync(shoppingCart)).Item2;
            if (orderTotalWithDiscounts.HasValue)
            {
                // The discount becomes the amount by which the parts exceed the store total. For
                // example, items 100, shipping 10, tax 5 and a store total of 105 give a discount
                // of 10.
                discountTotal = itemTotal + shippingTotal + taxTotal
                    - PayPalExpressCheckoutDefaults.RoundMoney(orderTotalWithDiscounts.Value, currencyCode);

                // A negative value means the store total is larger than the parts. The gap is then
                // added as a positive "Discount" item and folded into itemTotal. For example,
                // parts of 110 against a store total of 112 give -2, which becomes a 2.00 line,
                // raises itemTotal by 2 and sets the discount to 0.
                if (discountTotal < decimal.Zero)
                {
                    items.Add(new PayPalItemInternal
                    {
                        Name = "Discount",
                        Price = PayPalExpressCheckoutDefaults.FormatMoney(-discountTotal, currencyCode),
                        Quantity = "1",
                        Currency = currencyCode
                    });

                    itemTotal -= discountTotal;
                    discountTotal = 0;
                }
            }

            // In both branches this sum equals the rounded store total whenever that total was
            // available.
            paymentRequest.OrderTotal = itemTotal + shippingTotal + taxTotal - discountTotal;

            if (_showDebugInfo)
            {
                await LogAsync($"total: {paymentRequest.OrderTotal}, tax: {taxTotal}, shipping: {shippingTotal}, itemTotal: {itemTotal}, discount: {discountTotal}, currency: {currencyCode}");
            }

            // The Discount entry is omitted from the breakdown unless it is positive.
            var amount = new PayPalAmountWithBreakdown
            {
                CurrencyCode = currencyCode,
                Value = PayPalExpressCheckoutDefaults.FormatMoney(paymentRequest.OrderTotal.Value, currencyCode),
                Breakdown = new PayPalBreakdown
                {
                    ItemTotal = new PayPalMoney { CurrencyCode = currencyCode, Value = PayPalExpressCheckoutDefaults.FormatMoney(itemTotal, currencyCode) },
                    Shipping = new PayPalMoney { CurrencyCode = currencyCode, Value = PayPalExpressCheckoutDefaults.FormatMoney(shippingTotal, currencyCode) },
                    TaxTotal = new PayPalMoney { CurrencyCode = currencyCode, Value = PayPalExpressCheckoutDefaults.FormatMoney(taxTotal, currencyCode) },
                    Discount = discountTotal > decimal.Zero ? new PayPalMoney { CurrencyCode = currencyCode, Value = PayPalExpressCheckoutDefaults.FormatMoney(discountTotal, currencyCode) } : null
                }
            };

            return amount;
        }

        protected async Task<List<ShippingOption>> ComputeShippingOptionsAsync(
            IList<ShoppingCartItem> cart, Customer customer, int storeId, Address address)
        {
            var options = new List<ShippingOption>();

            // Without an address no options are requested, but the empty list is still saved below
            // and replaces any earlier offered options.
            if (address != null)
            {
                var response = await _shippingService.GetShippingOptionsAsync(cart, address, customer, string.Empty, storeId);

                // Errors from a failed response are logged only when debug info is on; the options
                // list then stays empty.
                if (response.Success)
                {
                    options.AddRange(response.ShippingOptions);
                }
                else if (_showDebugInfo)
                {
                    await LogAsync($"GetShippingOptionsAsync errors: {string.Join(" ", response.Errors)}");
                }
            }

            // At most ten options are kept, and the cap applies both to what is saved and to what
            // is returned.
            if (options.Count > 10)
            {
                options = options.Take(10).ToList();
            }

            // Saving the list under the offered-options attribute lets later steps read the same
            // list for this customer and store.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, options, storeId);

            return options;
        }

        protected async Task<ShippingOption> ResolveSelectedShippingOptionAsync(Customer customer, int storeId, IList<ShippingOption> offered)
        {
            // When nothing is offered, the method returns null without saving a selection.
            if (offered == null || !offered.Any())
            {
                return null;
            }

            var previous = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
            // Keeps the customer's earlier choice when an offered option matches it through
            // OptionsMatch; otherwise it falls back to the first offered option.
            var selected = previous == null
                ? null
                : offered.FirstOrDefault(o => OptionsMatch(o, previous));

            selected ??= offered.First();

            // The chosen option is always saved, even when it came from the fallback.
            await SaveSelectedPopupOptionAsync(customer, storeId, selected);

            return selected;
        }

        protected async Task SaveSelectedPopupOptionAsync(Customer customer, int storeId, ShippingOption selected)
        {
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, selected, storeId);

            //clear a previously selected pickup point
            if (_shippingSettings.AllowPickupInStore)
            {
                await _genericAttributeService.SaveAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, storeId);
            }
        }

        protected async Task<List<PayPalShippingOption>> BuildPayPalShippingOptionsAsync(
            IList<ShoppingCartItem> cart, IList<ShippingOption> offered, ShippingOption selected,
            Currency currency, bool supportMultiCurrency)
        {
            var result = new List<PayPalShippingOption>();

            // Option ids follow list position (OPT_0, OPT_1, ...), so an id maps back to an option
            // only while offered keeps the same order.
            for (var i = 0; i < offered.Count; i++)
            {
                var option = offered[i];

                // Each rate goes through the store's shipping rate adjustment before any currency
                // conversion.
                var providerAdjusted = (await _orderTotalCalculationService.AdjustShippingRateAsync(option.Rate, cart, false)).adjustedRate;

                if (supportMultiCurrency)
                {
                    providerAdjusted = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(providerAdjusted, currency);
                }

                // Selected is set by comparing each option with selected using ==.
                result.Add(new PayPalShippingOption
                {
                    Id = $"OPT_{i}",
                    Label = Sanitize(option.Name, 127),
                    Type = "SHIPPING",
                    Selected = option == selected,
                    Amount = new PayPalMoney
                    {
                        CurrencyCode = currency?.CurrencyCode,
                        Value = PayPalExpressCheckoutDefaults.FormatMoney(providerAdjusted, currency?.CurrencyCode)
                    }
                });
            }

            //make sure one option is selected, fall back to the first one
            if (result.Any() && !result.Any(o => o.Selected))
            {
                result.First().Selected = true;
            }

            return result;
        }

        /// <summary>
        /// Attempts one reversal, in priority order: refund the capture, else void the
        /// authorization, else cancel the subscription. It returns false when none of the ids is
        /// set or when a call throws, and it logs the exception message.
        /// </summary>
        public async Task<bool> ReversePaymentAsync(int storeId, PayPalPaymentResult payment)
        {
            try
            {
                //create client
                var settings = await _settingService.LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>(storeId);

                var (httpClient, baseUrl) = await PaypalHelper.CreateHttpClientAsync(settings);

                // The using block disposes the client after whichever request is sent.
                using (httpClient)
                {
                    //try to refund
                    if (!string.IsNullOrWhiteSpace(payment.CaptureTransactionId))
                        await PaypalHelper.PostEmptyAsync<PayPalRefundResponse>(httpClient, $"{baseUrl}/v2/payments/captures/{payment.CaptureTransactionId}/refund");
                    //try to void
                    else if (!string.IsNullOrWhiteSpace(payment.AuthorizationTransactionId))
                        await PaypalHelper.PostEmptyNoResponseAsync(httpClient, $"{baseUrl}/v2/payments/authorizations/{payment.AuthorizationTransactionId}/void");
                    //try to cancel
                    else if (!string.IsNullOrWhiteSpace(payment.SubscriptionTransactionId))
                        await PaypalHelper.PostAsync<object>(httpClient, $"{baseUrl}/v1/billing/subscriptions/{payment.SubscriptionTransactionId}/cancel", new PayPalSubscriptionCancelRequest { Reason = "Unknown" }, null);
                    else
                        return false;
                }
            }
            catch (Exception exc)
            {
                await LogAsync($"PayPal express checkout > Reverse payment : {exc.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Convert PayPal order status to nop payment status
        /// https://developer.paypal.com/docs/api/orders/v2/#definition-order_status
        /// </summary>
        public virtual PaymentStatus GetPaymentStatus(string state)
        {
            // Null becomes an empty string and matching ignores case through lower-casing. Any
            // unlisted state, including an empty one, stays Pending.
            state ??= string.Empty;

            var result = PaymentStatus.Pending;

            switch (state.ToLowerInvariant())
            {
                case "created":
                case "approved":
                case "payer_action_required":
                    result = PaymentStatus.Pending;
                    break;
                case "authorized":
                    result = PaymentStatus.Authorized;
                    break;
                case "captured":
                case "completed":
                    result = PaymentStatus.Paid;
                    break;
                // Declined, voided and expired orders all map to Voided.
                case "declined":
                case "voided":
                case "expired":
                    result = PaymentStatus.Voided;
                    break;
                case "pending":
                    result = PaymentStatus.Pending;
                    break;
                case "partially_refunded":
                    result = PaymentStatus.PartiallyRefunded;
                    break;
                case "refunded":
                    result = PaymentStatus.Refunded;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Convert PayPal authorization status to nop payment status
        /// https://developer.paypal.com/docs/api/orders/v2/#definition-order_status
        /// </summary>
        public virtual PaymentStatus GetAuthorizationPaymentStatus(string state)
        {
            // Unlike GetPaymentStatus, "created" maps to Authorized here, and a partial capture
            // already counts as Paid. Null, empty or unlisted states stay Pending.
            state ??= string.Empty;

            var result = PaymentStatus.Pending;

            switch (state.ToLowerInvariant())
            {
                case "created":
                    result = PaymentStatus.Authorized;
                    break;
                case "pending":
                    result = PaymentStatus.Pending;
                    break;
                case "voided":
                case "denied":
                case "expired":
                    result = PaymentStatus.Voided;
                    break;
                case "captured":
                case "partially_captured":
                    result = PaymentStatus.Paid;
                    break;
            }

            return result;
        }

        #endregion
    }
}
