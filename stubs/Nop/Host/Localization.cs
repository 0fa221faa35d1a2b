// Stand-in for nopCommerce's LocalizationService and DefaultLogger: locale resources per language in memory
// (names in lower case; a missing resource logs a warning and yields its lower-cased key, as nopCommerce does),
// and a log kept in memory and written to the console.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.Localization
{
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IRepository<Language> _languageRepository;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository,
            IRepository<Language> languageRepository,
            IWorkContext workContext,
            ILogger logger)
        {
            _resourceRepository = resourceRepository;
            _languageRepository = languageRepository;
            _workContext = workContext;
            _logger = logger;
        }

        public virtual async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            resourceKey = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            var result = _resourceRepository.Table
                .FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName == resourceKey)?.ResourceValue;
            if (!string.IsNullOrEmpty(result))
                return result;

            if (logIfNotFound)
                await _logger.WarningAsync($"Resource string ({resourceKey}) is not found. Language ID = {languageId}");
            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;
            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        /// <summary>
        /// The working language is used without a null check, while nopCommerce returns an empty
        /// string when there is no working language.
        /// </summary>
        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync()).Id);

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue
                ? new List<int> { languageId.Value }
                : _languageRepository.Table.Select(l => l.Id).ToList();
            foreach (var id in languageIds)
            {
                foreach (var (name, value) in resources)
                {
                    var key = name.Trim().ToLowerInvariant();
                    var resource = _resourceRepository.Table.FirstOrDefault(r => r.LanguageId == id && r.ResourceName == key);
                    if (resource != null)
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                    else
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = key, ResourceValue = value });
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            await _resourceRepository.DeleteAsync(r => (!languageId.HasValue || r.LanguageId == languageId) &&
                r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.InvariantCultureIgnoreCase));
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("T must be an enumerated type");

            var resourceName = $"Enums.{typeof(TEnum)}.{enumValue}";
            var result = await GetResourceAsync(resourceName, languageId ?? (await _workContext.GetWorkingLanguageAsync()).Id, false, string.Empty, true);
            if (string.IsNullOrEmpty(result))
                result = SplitByCase(enumValue.ToString());
            return result;
        }

        /// <summary>"NextDayAir" → "Next Day Air".</summary>
        private static string SplitByCase(string value)
        {
            var result = new System.Text.StringBuilder();
            foreach (var c in value)
            {
                if (char.IsUpper(c) && result.Length > 0)
                    result.Append(' ');
                result.Append(c);
            }
            return result.ToString();
        }
    }
}

namespace Nop.Services.Logging
{
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// Each entry is also written to the console, no IP address, page or referrer URL is
        /// recorded, and the message is not checked against nopCommerce's list of words to ignore,
        /// which nopCommerce's logger does before inserting.
        /// </summary>
        public virtual async Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            var log = new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _logRepository.InsertAsync(log);
            Console.WriteLine($"[nop {logLevel}] {shortMessage}");
            return log;
        }

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? string.Empty, customer);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }
}
