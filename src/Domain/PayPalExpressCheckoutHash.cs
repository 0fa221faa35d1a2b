using System;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Domain
{
    /// <summary>
    /// One-time value passed along when the buyer is sent back to the payment info page
    /// </summary>
    public class PayPalExpressCheckoutHash
    {
        public string CreateHash()
        {
            return Convert.ToHexString(SHA256.HashData(Guid.NewGuid().ToByteArray())).ToLowerInvariant();
        }
    }
}
