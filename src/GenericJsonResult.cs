namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// JSON answer of an AJAX action: a message when it failed
    /// </summary>
    public class GenericJsonResult<T>
    {
        public GenericJsonResult(string message)
        {
            Message = message;
        }

        public bool Success { get; protected set; }

        public string Message { get; protected set; }

        public T Data { get; protected set; }
    }

    /// <summary>
    /// JSON answer of an AJAX action that succeeded, with its data
    /// </summary>
    public class SuccessJsonResult<T> : GenericJsonResult<T>
    {
        public SuccessJsonResult(T data) : base(null)
        {
            Success = true;
            Data = data;
        }
    }
}
