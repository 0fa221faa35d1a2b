/*
 * Tracks the plugin's licence state from two sources: a trial start time kept as a store setting,
 * and the answer of a licence server whose URL comes from an environment variable. The trial start
 * is written the first time GetTrialPeriodEnd runs, so just reading IsExpired, the status or the
 * warning message starts the 30-day clock. Registration lives only in this instance's _registered
 * field, which is false until RefreshRegisterAsync gets a success, so a new instance reports
 * unregistered until that call. RefreshRegisterAsync and RenewTrialPeriodAsync both go through
 * AskLicenceServerAsync, which resets the error list and debug text on each call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    /// <summary>
    /// Checks the plugin's licence: a trial period that starts when the plugin is first used after installation,
    /// and the registration of the serial number, which only the licence server can grant
    /// </summary>
    public class TestDataPlugin
    {
        /// <summary>
        /// Gets the environment variable that holds the URL of the licence server
        /// </summary>
        public const string LicenceServerUrlVariable = "LICENCE_SERVER_URL";

        /// <summary>
        /// Length of the trial: the end is the stored start plus 30 days, so a start 31 days ago
        /// gives an end one day ago and IsExpired turns true.
        /// </summary>
        private const int TrialDays = 30;
        /// <summary>
        /// Setting key for the trial start, kept under the plugin's system name.
        /// </summary>
        private static readonly string TrialStartKey = PluginLog.SystemName + ".TrialStartUtc";

        private readonly List<string> _errors = new();
        private readonly StringBuilder _debug = new();
        private bool _registered;

        public bool IsRegisted => _registered;

        /// <summary>
        /// A registered instance never expires; otherwise this calls GetTrialPeriodEnd, which may
        /// save the trial start as a side effect.
        /// </summary>
        public bool IsExpired => !_registered && DateTime.UtcNow > GetTrialPeriodEnd();

        public string StoreUrl => EngineContext.Current.Resolve<IWebHelper>().GetStoreLocation();

        public DateTime? GetTrialPeriodEnd()
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            // Blocks on the async setting service because the callers, such as IsExpired, are
            // synchronous.
            var start = settingService.GetSettingByKeyAsync<DateTime?>(TrialStartKey).GetAwaiter().GetResult();
            // No stored start means the trial has not begun: now becomes the start and is saved,
            // so later calls count from this moment.
            if (start == null)
            {
                start = DateTime.UtcNow;
                settingService.SetSettingAsync(TrialStartKey, start).GetAwaiter().GetResult();
            }

            return start.Value.AddDays(TrialDays);
        }

        public Task<LicenseStatus> GetLicenseStatusAsync()
        {
            // Registration takes precedence over the trial; only unregistered instances are split
            // into expired and still in trial.
            if (_registered)
                return Task.FromResult(LicenseStatus.Registered);

            return Task.FromResult(IsExpired ? LicenseStatus.TrialExpired : LicenseStatus.Unregistered);
        }

        public async Task<string> GetMessageAboutLicenceAsync()
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Expiry is checked before registration, and a registered instance gets null, meaning
            // no warning.
            if (IsExpired)
                return await localizationService.GetResourceAsync("Plugins.MelveVo.Settings.Version.Warning.Expired");
            if (!IsRegisted)
                return await localizationService.GetResourceAsync("Plugins.MelveVo.Settings.Version.Warning.Exist");

            return null;
        }

        public Task<string> GetStoreUrlAsync() => Task.FromResult(StoreUrl);

        /// <summary>
        /// Asks the licence server to register the saved serial number for this store
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>();
            // Any failure, including a missing server URL, sets _registered to false, even if an
            // earlier call had set it true.
            _registered = await AskLicenceServerAsync("register", settings.SerialNumber);
        }

        /// <summary>
        /// Asks the licence server to extend the trial period
        /// </summary>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<PayPalExpressCheckoutPaymentSettings>();
            var renewed = await AskLicenceServerAsync("trial/renew", settings.SerialNumber);
            // Only a success restarts the trial: the start becomes now, giving a fresh 30 days
            // counted from this call.
            if (renewed)
                await EngineContext.Current.Resolve<ISettingService>().SetSettingAsync(TrialStartKey, (DateTime?)DateTime.UtcNow);

            return renewed;
        }

        public string GetDebug() => _debug.ToString();

        public bool HasErrors() => _errors.Count > 0;

        public IEnumerable<string> GetErrors() => _errors;

        private async Task<bool> AskLicenceServerAsync(string action, string serialNumber)
        {
            // Errors and debug text are reset per request, so GetErrors and GetDebug describe only
            // the latest call.
            _errors.Clear();
            _debug.Clear();
            var serverUrl = Environment.GetEnvironmentVariable(LicenceServerUrlVariable);
            // Without the environment variable no request is sent, and the call fails with a
            // single error.
            if (string.IsNullOrEmpty(serverUrl))
            {
                _errors.Add("The licence server is not set.");
                return false;
            }

            try
            {
                using var client = new HttpClient();
                // Trailing slashes are trimmed before the action is appended, so a server URL
                // ending in '/' with action 'register' yields one slash before register.
                var response = await client.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/{action}", new
                {
                    systemName = PluginLog.SystemName,
                    serialNumber,
                    storeUrl = StoreUrl
                });
                var body = await response.Content.ReadAsStringAsync();
                _debug.AppendLine($"{action}: {(int)response.StatusCode} {body}");
                // A body that is not a JSON object makes Parse throw, and that ends in the catch
                // below.
                var answer = Newtonsoft.Json.Linq.JObject.Parse(body);
                // Both a success status and success set to true in the body are needed; a 2xx
                // answer without that flag still counts as refused.
                if (response.IsSuccessStatusCode && answer.Value<bool?>("success") == true)
                    return true;

                // The server's message is preferred; without one, the HTTP reason phrase is shown.
                _errors.Add($"The licence server refused the request: {answer.Value<string>("message") ?? response.ReasonPhrase}");
            }
            catch (Exception ex)
            {
                _debug.AppendLine($"{action}: {ex}");
                _errors.Add($"The licence server could not be reached: {ex.Message}");
            }

            return false;
        }
    }
}
