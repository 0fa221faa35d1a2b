/*
 * Applies a shipping choice posted as text to the current customer's saved checkout selection for
 * the current store. The text is split into an option name and a computation method name. A
 * pickup-in-store choice is then resolved to a pickup point from the shipping service. Any other
 * choice is matched first against the customer's saved offered options, and then against options
 * freshly computed for the shipping address. Every outcome writes customer attributes and a log
 * entry. True is returned on the paths that clear the selection, and false after a choice is saved
 * or when a named pickup point is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Checkout;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        /// <summary>
        /// Expects "OptionName___MethodSystemName". For pickup, the text contains "- Pick up in
        /// store" right before "PointName___ProviderSystemName". For example, "X - Pick up in
        /// storeShop A___Pickup.P" is trimmed to "- Pick up in storeShop A___Pickup.P" and then
        /// gives the point name "Shop A" and the provider "Pickup.P".
        /// </summary>
        private async Task<bool> ProcessDataPikupInStoreByUser(string shippingoption, IList<ShoppingCartItem> cart)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();

            var store = await _storeContext.GetCurrentStoreAsync();

            // Collects trace lines that are written out at each exit; only the empty-input branch
            // checks _showDebugInformation before writing.
            var paymentprivateFormValue = new StringBuilder();

            if (string.IsNullOrEmpty(shippingoption))
            {
                if (_showDebugInformation)
                {
                    paymentprivateFormValue.AppendLine("ERROR: shipping option is null, alternative selected pickup point is null and selectedshippingoption is null.");
                    await AppendLogInTextFile(paymentprivateFormValue.ToString());
                }
                // Empty input clears the selected shipping option for this store and reports it as
                // not applied.
                await _genericAttributeService.SaveAttributeAsync(customer,
                         NopCustomerDefaults.SelectedShippingOptionAttribute,
                         null as ShippingOption,
                         store.Id);
                return true;
            }

            paymentprivateFormValue.AppendLine($"Методы Доставки: {shippingoption}");

            if (shippingoption.Contains("- Pick up in store"))
            {
                // IndexOf finds the first occurrence, so everything in front of the pickup marker
                // is dropped.
                shippingoption = shippingoption.Substring(shippingoption.IndexOf("- Pick up in store"));
                paymentprivateFormValue.AppendLine($"shipping option convert: {shippingoption}");
            }


            // Empty parts are removed, so "Ground" with no separator, or text with three parts,
            // fails the check for exactly two parts below.
            var shippingoptionarr = shippingoption.Split(new[] { "___" }, StringSplitOptions.RemoveEmptyEntries);

            if (shippingoptionarr.Length != 2)
            {
                paymentprivateFormValue.AppendLine("shipping options length != 2 ==> return false");
                await AppendLogInTextFile(paymentprivateFormValue.ToString());
                await _genericAttributeService.SaveAttributeAsync(customer,
                             NopCustomerDefaults.SelectedShippingOptionAttribute,
                             null as ShippingOption,
                             store.Id);
                return true;
            }

            var splittedOptionName = shippingoptionarr[0];
            // The second part is passed through
            // UpdateShippingRateComputationMethodSystemNameAsync, and the returned name is what
            // later matches use; the raw part is only logged.
            var shippingOptionCompany = await UpdateShippingRateComputationMethodSystemNameAsync(shippingoptionarr[1]);

            paymentprivateFormValue.AppendLine($"shippingoption: {shippingoptionarr[0]}, company: {shippingoptionarr[1]} = {shippingOptionCompany} ");

            if (string.IsNullOrEmpty(splittedOptionName) || string.IsNullOrEmpty(shippingOptionCompany))
            {
                paymentprivateFormValue.AppendLine("Splitted option name or shipping option company is Null or empty => return false");
                await AppendLogInTextFile(paymentprivateFormValue.ToString());
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null as ShippingOption, store.Id);
                return true;
            }

            // When the store does not allow pickup, a pickup string skips this branch and is
            // matched like any other option.
            if (_shippingSettings.AllowPickupInStore)
            {

                if (shippingoption.StartsWith("- Pick up in store", StringComparison.InvariantCultureIgnoreCase))
                {

                    // The 18 characters skipped are the length of "- Pick up in store". The split
                    // keeps empty parts, so a missing name or provider reaches the emptiness check
                    // below.
                    var pickupPoint = shippingoption.Substring(18).Split(new[] { "___" }, StringSplitOptions.None);

                    if (pickupPoint.Length != 2)
                    {
                        paymentprivateFormValue.AppendLine("Pickup points length != 2");
                        await AppendLogInTextFile(paymentprivateFormValue.ToString());
                        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null as ShippingOption, store.Id);
                        // Both the shipping option and the pickup point are cleared, so no stale
                        // pickup selection survives a malformed choice.
                        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null as PickupPoint, store.Id);
                        return true;
                    }

                    if (string.IsNullOrEmpty(pickupPoint[0]) || string.IsNullOrEmpty(pickupPoint[1]))
                    {
                        paymentprivateFormValue.AppendLine("pikup point name or pickup method is null or empty ==> selectedpikupPoint and SelectedShippingOption will be set null");
                        await AppendLogInTextFile(paymentprivateFormValue.ToString());

                        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null as ShippingOption, store.Id);
                        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null as PickupPoint, store.Id);
                        return true;
                    }

                    paymentprivateFormValue.AppendLine($"pickupPoint = ({pickupPoint[0]})({pickupPoint[1]}");

                    var address = await _customerService.GetCustomerBillingAddressAsync(customer);
                    // Pickup points are requested for the customer's billing address, limited to
                    // the provider named in the choice.
                    var pickuppointrequest = await _shippingService
                        .GetPickupPointsAsync(cart, address, customer, pickupPoint[1], store.Id);

                    // Name and provider must both match; the first such point is taken.
                    var pickupPointSelected = pickuppointrequest.PickupPoints.ToList()
                        .FirstOrDefault(i => i.Name == pickupPoint[0] && i.ProviderSystemName == pickupPoint[1]);


                    if (pickupPointSelected is null)
                    {
                        await AppendLogInTextFile(paymentprivateFormValue.ToString());

                        // Returns false without saving anything, so whatever selection was stored
                        // before stays in place.
                        return false;
                    }

                    // The shipping option is built from the point: its fee becomes the rate, and
                    // the localized "Checkout.PickupPoints.Name" pattern formats its name.
                    var option = new ShippingOption
                    {
                        Name = string.Format(await _localizationService.GetResourceAsync("Checkout.PickupPoints.Name"), pickupPointSelected.Name),
                        Rate = pickupPointSelected.PickupFee,
                        Description = pickupPointSelected.Description,
                        ShippingRateComputationMethodSystemName = pickupPointSelected.ProviderSystemName,
                    };

                    await _genericAttributeService.SaveAttributeAsync(customer,
                             NopCustomerDefaults.SelectedShippingOptionAttribute,
                             option,
                             store.Id);

                    await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPickupPointAttribute, pickupPointSelected, store.Id);

                    await AppendLogInTextFile(paymentprivateFormValue.ToString());
                    // Both the option and the point have been saved, so the choice counts as
                    // applied.
                    return false;
                }

                // A non-pickup choice clears any saved pickup point, so it cannot contradict the
                // new shipping option.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null as PickupPoint, store.Id);

            }
            ShippingOption appliedoption = null;

            // The options offered to the customer earlier are tried first; a missing attribute
            // yields null.
            var shippingOptions = await _genericAttributeService.GetAttributeAsync<List<ShippingOption>>(customer,
                NopCustomerDefaults.OfferedShippingOptionsAttribute, store.Id, null);

            if (shippingOptions != null && shippingOptions.Count > 0)
            {
                paymentprivateFormValue.AppendLine($"Доступно способов диставки: {shippingOptions.Count()}");

                foreach (var item in shippingOptions)
                {
                    paymentprivateFormValue.AppendLine($"{item.Name} = {item.ShippingRateComputationMethodSystemName}");
                }

                // An option is chosen only when both its name and its computation method system
                // name match exactly.
                appliedoption = shippingOptions.Find(i => i.Name == splittedOptionName && i.ShippingRateComputationMethodSystemName == shippingOptionCompany);

                if (appliedoption is null)
                {
                    paymentprivateFormValue.AppendLine($"ERROR: в текущем варианте пользователя для ТК {shippingOptionCompany} нет вариантов доставки.");
                }
            }
            if (appliedoption is null)
            {
                paymentprivateFormValue.AppendLine("список способов доставки пользователя пустой");

                // The fallback recomputes options for the saved shipping address, limited to the
                // resolved method; a missing address id is looked up as 0.
                var shippingoptions = await _shippingService.GetShippingOptionsAsync(cart,
                    await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0), customer, shippingOptionCompany, store.Id);
                shippingOptions = shippingoptions.ShippingOptions.ToList();

                paymentprivateFormValue.AppendLine($"Будет проверяться список способов доставки из базы данных и  найдено способов доставки: {shippingOptions.Count()}");

                foreach (var item in shippingOptions)
                {
                    paymentprivateFormValue.AppendLine($"{item.Name} = {item.ShippingRateComputationMethodSystemName}");
                }
                appliedoption = shippingOptions.Find(i => i.Name == splittedOptionName && i.ShippingRateComputationMethodSystemName == shippingOptionCompany);

            }

            if (appliedoption is null)
            {
                paymentprivateFormValue.AppendLine("will be try to fond the same option as PayPal display");

                // appliedoption is null here, so this saves an empty selection before returning
                // true.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, appliedoption, store.Id);

                await AppendLogInTextFile(paymentprivateFormValue.ToString());
                return true;
            }

            paymentprivateFormValue.AppendLine($"Выбранные экономичные метода доставки: {appliedoption.Name}");

            // The matched option is saved and false is returned to signal success.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, appliedoption, store.Id);
            await AppendLogInTextFile(paymentprivateFormValue.ToString());

            return false;
        }

    }
}
