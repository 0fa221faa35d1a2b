using PayPal.Api;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Represents PayPal helper
    /// </summary>
    public class PaypalHelper
    {
        // Constants
        private const string _nopCommerceSP = "nopCommerce_SP";

        public static APIContext GetApiContext(PayPalExpressCheckoutPaymentSettings paypalExpressCheckoutPaymentSettings)
        {
            var mode = paypalExpressCheckoutPaymentSettings.UseSandbox ? "sandbox" : "live";

            var sdkConfig = new Dictionary<string, string>()
            {
                { "clientId", paypalExpressCheckoutPaymentSettings.ClientId},
                { "clientSecret", paypalExpressCheckoutPaymentSettings.ClientSecret},
                { "mode", mode},
            };

            var accessToken = new OAuthTokenCredential(sdkConfig).GetAccessToken();
            var apiContext = new APIContext(accessToken);

            apiContext.Config = sdkConfig;

            if (apiContext.HTTPHeaders == null)
                apiContext.HTTPHeaders = new Dictionary<string, string>();

            apiContext.HTTPHeaders["user-agent"] = _nopCommerceSP;
            return apiContext;
        }

    }
}
