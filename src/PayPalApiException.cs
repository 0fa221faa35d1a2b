/*
 * Exception that carries a PayPal error response alongside its message, so a catch block can read
 * the error details.
 */
using System;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Core;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout;

public class PayPalApiException : Exception
{
    public PayPalErrorResponse ErrorResponse { get; }

    public PayPalApiException(string message, PayPalErrorResponse errorResponse)
        : base(message)
    {
        ErrorResponse = errorResponse;
    }
}
