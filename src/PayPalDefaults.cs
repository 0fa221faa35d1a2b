namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Names of the pickup point options on the confirm page
    /// </summary>
    public static class PayPalDefaults
    {
        public static string PickupPointsSystemNamePrefix => "PickupPoints";

        /// <summary>
        /// {0} - pickup point id, {1} - provider system name
        /// </summary>
        public static string PickupPointsShippingOptionDescription => "({0},{1})";
    }
}
