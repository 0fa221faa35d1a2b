/*
 * Builds a multi-line text from an address: the given message first, then one formatted line per
 * field, with the country and state or province names looked up through ase and asf when their ids
 * are set. Each line's format string comes from global::a.bqa with a numeric key. The finished
 * text is handed to the single-string overload of a, awaited last so every lookup has finished
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Controllers
{
    public partial class PayPalExpressCheckoutPaymentController : BasePaymentController
    {
        /// <summary>
        /// address must not be null, since its members are read with no check; message becomes the
        /// first line.
        /// </summary>
        private async Task a(string message, Nop.Core.Domain.Common.Address address)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(message);
            builder.AppendLine(string.Format(global::a.bqa("狲历\\⡦⣨\\┪㍬㙮塰撲懴敶䑸䕺", 60898), (object)address.Id));
            builder.AppendLine(string.Format(global::a.bqa("狲挲屴\\᡼ᡞ⤠⤢㐤㉦摨∪㕬㥮", 58060), (object)address.FirstName));
            builder.AppendLine(string.Format(global::a.bqa("狲历\\⹖℘⌚㕜㝞㭠⭢つㅦ《㵪弬汮⁰∲㥴㭶捸琺任", 59434), (object)address.LastName));
            // A null or zero CountryId skips the country line entirely, so zero counts as no
            // country.
            if (address.CountryId.HasValue && address.CountryId.Value != 0)
            {
                Nop.Core.Domain.Directory.Country country = await ase.GetCountryByIdAsync(address.CountryId.GetValueOrDefault());
                // If the lookup returns null, a fixed fallback string from bqa fills the
                // placeholder in place of the name.
                builder.AppendLine(string.Format(global::a.bqa("狲历\\㉖⡘▚ℜ≞╠╢❤⭦ㅨぬ㩮㙰㕲㥴捶㙸㙺⼼呾", 59688), (object)((object)country != null ? country.Name : global::a.bqa("䍏㽑᡻ᡠ╤╦♨❪ㅬㅮ⭰ㅲㅴæꝶ扸⭺扼找汀ⱂ䩄₆效㑊㭌╎㝐㑒㭔㝖㕘⅚㑜㍞㍠㭢", 59974))));
            }
            // Same rule as for the country: a null or zero id skips the state or province line.
            if (address.StateProvinceId.HasValue && address.StateProvinceId.Value != 0)
            {
                Nop.Core.Domain.Directory.StateProvince stateProvince = await asf.GetStateProvinceByIdAsync(address.StateProvinceId.Value);
                builder.AppendLine(string.Format(global::a.bqa("狲历\\㉖⡘▚⼜≞╠╢❤⭦ㅨぬ㩮㙰㕲㥴捶㙸㙺⼼呾", 58690), (object)((object)stateProvince != null ? stateProvince.Name : global::a.bqa("䍏㽑᡻ᡠ╤╦♨❪ㅬㅮ⭰ㅲㅴæꝶ扸⭺扼找汀ⱂ䩄₆效㑊㭌╎㝐㑒㭔㝖㕘⅚㑜㍞㍠㭢", 59974))));
            }
            builder.AppendLine(string.Format(global::a.bqa("狲历\\㉖⡘▚⼜⽞≠╢⹤⭦と㍪㕬㙮㭰㕲㱴捶㙸㙺⼼呾", 60132), (object)address.City));
            // Address1 and Address2 are always written, even when null, which string.Format
            // renders as an empty placeholder.
            builder.AppendLine(string.Format(global::a.bqa("狲历\\∖≘╚⹜Ⅼﾞ╠╢❤⭦ㅨぬ㩮㙰㕲㥴捶㙸㡺扼呾", 61635), (object)address.Address1));
            builder.AppendLine(string.Format(global::a.bqa("狲历\\∖≘╚⹜Ⅼﾞ╠╢❤⭦ㅨぬ㩮㙰㕲㥴捶㙸㍺扼呾", 60849), (object)address.Address2));
            builder.AppendLine(string.Format(global::a.bqa("狲历\\⽖⬘⭚ⅼﾔ≞╠╢❤⭦と㍪㕬㭮㉰Ⱳㅴ捶㙸㙺⼼呾", 62019), (object)address.ZipPostalCode));
            builder.AppendLine(string.Format(global::a.bqa("狲历\\㉖⡘▚⼜≞╠╢❤。き㍪㕬㥮〰∲㭴敶ㅸ⅚扼呾", 60694), (object)address.Email));
            builder.AppendLine(string.Format(global::a.bqa("狲⣪⣬摮㵰⹲⁴∶㙸㑺呼⅞所捂㍄ㅆⅈ㙊桌⍎畐捒⅔⽖㭘摚", 57696), (object)address.PhoneNumber));
            // The text is passed whole, so all lines go out together in one call.
            await a(builder.ToString());
        }
    }
}
