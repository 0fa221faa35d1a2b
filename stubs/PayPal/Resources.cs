// Stand-in for the PayPal .NET SDK (v1) resource classes in PayPal.Api (C# member names are PayPal's JSON names).

namespace PayPal.Api
{
    /// <summary>
    /// The SDK's WebhookEvent also has fields such as id, event_type and create_time. This stub
    /// lacks them, so parsing drops those values.
    /// </summary>
    public class WebhookEvent : PayPalSerializableObject
    {
        public string resource_type { get; set; }

        public string summary { get; set; }

        /// <summary>
        /// The event's resource (a JObject after parsing; ToString() gives its JSON)
        /// </summary>
        public object resource { get; set; }
    }

    public class Sale : PayPalSerializableObject
    {
        public string id { get; set; }

        public string state { get; set; }

        public Amount amount { get; set; }

        public FmfDetails fmf_details { get; set; }

        public string billing_agreement_id { get; set; }

        public string invoice_number { get; set; }
    }

    public class Refund : PayPalSerializableObject
    {
        public string id { get; set; }

        public string state { get; set; }

        public Amount amount { get; set; }
    }

    public class Agreement : PayPalSerializableObject
    {
        public string id { get; set; }

        public string description { get; set; }

        /// <summary>
        /// GET /v1/payments/billing-agreements/{id}
        /// </summary>
        public static Agreement Get(APIContext apiContext, string agreementId)
        {
            return PayPalRestClient.Get<Agreement>(apiContext, $"/v1/payments/billing-agreements/{Uri.EscapeDataString(agreementId)}");
        }
    }

    public class Amount : PayPalSerializableObject
    {
        public string currency { get; set; }

        public string total { get; set; }
    }

    public class FmfDetails : PayPalSerializableObject
    {
        public string name { get; set; }

        public string description { get; set; }
    }

    public class Error : PayPalSerializableObject
    {
        public string name { get; set; }

        public string message { get; set; }

        public List<ErrorDetails> details { get; set; }
    }

    public class ErrorDetails : PayPalSerializableObject
    {
        public string field { get; set; }

        public string issue { get; set; }
    }
}
