namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Names of the plugin: system name, display name, resource prefix and the folders of its views and data
    /// </summary>
    public static class PluginLog
    {
        public const string SystemName = "Payments.PayPalExpressCheckout";
        public const string FriendlyName = "PayPal Express Checkout";
        public const string LocalizationBaseKey = "Plugins.Payments.PayPalExpressCheckout.";
        public const string ThemeFolderName = "PayPalExpressCheckout";
        public const string Folder = "~/Plugins/" + SystemName;
    }
}
