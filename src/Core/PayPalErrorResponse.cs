/*
 * Holds the JSON error body that PayPal returns for a failed REST call, mapped by Newtonsoft
 * attribute names, together with its list of per-field issues.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;

/// <summary>
/// Error body of a failed PayPal REST call
/// </summary>
public class PayPalErrorResponse
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("debug_id")]
    public string DebugId { get; set; }

    /// <summary>
    /// Null rather than empty when the body has no details array, since nothing else sets it.
    /// </summary>
    [JsonProperty("details")]
    public List<PayPalErrorDetail> Details { get; set; }
}

public class PayPalErrorDetail
{
    [JsonProperty("field")]
    public string Field { get; set; }

    [JsonProperty("issue")]
    public string Issue { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}
