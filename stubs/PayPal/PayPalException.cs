// Stand-in for the PayPal .NET SDK (v1) exceptions: PayPal.PayPalException and PayPal.ConnectionException.

namespace PayPal
{
    public class PayPalException : Exception
    {
        public PayPalException(string message) : base(message)
        {
        }

        public PayPalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A failed HTTP call to PayPal; Response holds the body PayPal sent back (null when no answer came)
    /// </summary>
    public class ConnectionException : PayPalException
    {
        public ConnectionException(string message, string response) : base(message)
        {
            Response = response;
        }

        public ConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public string Response { get; }
    }
}
