// Stand-in for PayPal's account data: the in-memory state of the PayPal stand-in (one per process),
// registered as a singleton so tests can read it. Resources are kept as the JSON PayPal would return.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PayPal.Server
{
    public sealed class PayPalStore
    {
        /// <summary>Every change of a resource is made under this lock.</summary>
        public object Sync { get; } = new object();

        /// <summary>Issued access tokens and their expiry (UTC).</summary>
        public ConcurrentDictionary<string, DateTime> Tokens { get; } = new();

        public ConcurrentDictionary<string, JsonObject> Orders { get; } = new();
        public ConcurrentDictionary<string, JsonObject> Authorizations { get; } = new();
        public ConcurrentDictionary<string, JsonObject> Captures { get; } = new();
        public ConcurrentDictionary<string, JsonObject> Refunds { get; } = new();
        public ConcurrentDictionary<string, JsonObject> Products { get; } = new();
        public ConcurrentDictionary<string, JsonObject> Plans { get; } = new();
        public ConcurrentDictionary<string, JsonObject> Subscriptions { get; } = new();

        /// <summary>v1 sales (subscription payments).</summary>
        public ConcurrentDictionary<string, JsonObject> Sales { get; } = new();

        public ConcurrentDictionary<string, JsonObject> Webhooks { get; } = new();

        /// <summary>Billing-agreement token (ba_token of the approve link) → subscription id.</summary>
        public ConcurrentDictionary<string, string> BillingTokens { get; } = new();

        public ConcurrentQueue<WebhookDelivery> Deliveries { get; } = new();

        private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

        private const string IdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string NewId(int length = 17) => RandomNumberGenerator.GetString(IdChars, length);

        /// <summary>Signature of a webhook transmission: HMAC-SHA256 (per-process key) over "id|time|webhookId|crc32(body)", base64.</summary>
        public string Sign(string transmissionId, string transmissionTime, string webhookId, string body)
        {
            var text = $"{transmissionId}|{transmissionTime}|{webhookId}|{Crc32(Encoding.UTF8.GetBytes(body))}";
            return Convert.ToBase64String(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(text)));
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }

    /// <summary>One POST of an event to a registered webhook URL.</summary>
    public sealed class WebhookDelivery
    {
        public string WebhookId { get; set; }
        public string Url { get; set; }
        public string EventId { get; set; }
        public string EventType { get; set; }
        public string Body { get; set; }
        public string TransmissionId { get; set; }
        public string TransmissionTime { get; set; }
        public string Signature { get; set; }
        public DateTime CreatedUtc { get; set; }

        /// <summary>HTTP status answered by the receiver (null until answered or when it failed).</summary>
        public int? StatusCode { get; set; }

        public string Error { get; set; }

        /// <summary>Completes when the POST has been answered or has failed.</summary>
        public Task Sent { get; set; }
    }
}
