/*
 * Writes a shipping address to the log as one multi-line entry, headed by the caller's message;
 * country and state/province ids are turned into names through the injected lookup services.
 */
using Nop.Core.Domain.Common;
using Nop.Web.Framework.Controllers;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers;

public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
{
    /// <summary>
    /// A null address throws at the first property read, before anything is logged.
    /// </summary>
    public async Task LogShippingAddressAsync(string message, Address address)
    {
        var msg = new StringBuilder();

        msg.AppendLine(message);
        msg.AppendLine($"AddressId: {address.Id}");
        msg.AppendLine($"FirstName: {address.FirstName}");
        msg.AppendLine($"LastName: {address.LastName}");
        // A null or zero id leaves out the whole line; an id with no matching record prints a
        // dash.
        if ((address.CountryId ?? 0) != 0)
        {
            var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
            msg.AppendLine($"Country: {country?.Name ?? "-"}");
        }
        if ((address.StateProvinceId ?? 0) != 0)
        {
            var stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);
            msg.AppendLine($"StateProvince: {stateProvince?.Name ?? "-"}");
        }
        msg.AppendLine($"City: {address.City}");
        msg.AppendLine($"Address1: {address.Address1}");
        msg.AppendLine($"Address2: {address.Address2}");
        msg.AppendLine($"ZipPostalCode: {address.ZipPostalCode}");
        msg.AppendLine($"Email: {address.Email}");
        msg.AppendLine($"PhoneNumber: {address.PhoneNumber}");

        // The text goes to LogErrorAsync as one string, keeping the address in a single entry.
        await LogErrorAsync(msg.ToString());
    }
}
