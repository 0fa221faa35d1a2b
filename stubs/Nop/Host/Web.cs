// Stand-in for nopCommerce's web-side services: WebWorkContext (customer from a cookie per browser, a guest made
// on first request; working currency from the customer's attribute), WebStoreContext (one store; admin store
// scope from the "storeScope" query or cookie), WebHelper, ThemeContext ("DefaultClean"), NotificationService
// (kept in TempData, shown by the layouts), PermissionService (admins have every permission) and EventPublisher
// (every IConsumer<T> registered in DI).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Events;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Themes;

namespace Nop.Core
{
    public class WebWorkContext : IWorkContext
    {
        public const string CustomerCookieName = ".Nop.Customer";

        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ICurrencyService _currencyService;
        private readonly IRepository<Language> _languageRepository;
        private readonly IStoreContext _storeContext;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly CurrencySettings _currencySettings;

        private Customer _cachedCustomer;
        private Currency _cachedCurrency;

        public WebWorkContext(ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            ICurrencyService currencyService,
            IRepository<Language> languageRepository,
            IStoreContext storeContext,
            IHttpContextAccessor httpContextAccessor,
            CurrencySettings currencySettings)
        {
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _currencyService = currencyService;
            _languageRepository = languageRepository;
            _storeContext = storeContext;
            _httpContextAccessor = httpContextAccessor;
            _currencySettings = currencySettings;
        }

        private void SetCustomerCookie(Guid customerGuid)
        {
            var response = _httpContextAccessor.HttpContext?.Response;
            if (response == null || response.HasStarted)
                return;
            response.Cookies.Delete(CustomerCookieName);
            response.Cookies.Append(CustomerCookieName, customerGuid.ToString(), new CookieOptions
            {
                HttpOnly = true,
                Expires = DateTime.Now.AddYears(1),
                Path = "/"
            });
        }

        /// <summary>
        /// The customer is read only from the guest cookie. nopCommerce first asks its
        /// authentication service for a signed-in customer. The result is cached on this instance.
        /// </summary>
        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;

            Customer customer = null;
            var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[CustomerCookieName];
            if (Guid.TryParse(cookie, out var customerGuid))
                customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
            if (customer == null || !customer.Active)
            {
                customer = await _customerService.InsertGuestCustomerAsync();
                SetCustomerCookie(customer.CustomerGuid);
            }
            _cachedCustomer = customer;
            return customer;
        }

        public async Task SetCurrentCustomerAsync(Customer customer = null)
        {
            customer ??= await _customerService.InsertGuestCustomerAsync();
            SetCustomerCookie(customer.CustomerGuid);
            _cachedCustomer = customer;
            _cachedCurrency = null;
        }

        /// <summary>
        /// Unlike nopCommerce, the saved currency is not checked against the store's allowed
        /// currencies or the working language's default currency. An unset or unpublished choice
        /// falls back to the primary store currency, then to the first currency.
        /// </summary>
        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            if (_cachedCurrency != null)
                return _cachedCurrency;

            var customer = await GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var currencyId = await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.CurrencyIdAttribute, store.Id);
            var currency = await _currencyService.GetCurrencyByIdAsync(currencyId);
            if (currency == null || !currency.Published)
                currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            _cachedCurrency = currency ?? (await _currencyService.GetAllCurrenciesAsync()).FirstOrDefault();
            return _cachedCurrency;
        }

        public async Task SetWorkingCurrencyAsync(Currency currency)
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            await _genericAttributeService.SaveAttributeAsync(await GetCurrentCustomerAsync(), NopCustomerDefaults.CurrencyIdAttribute, currency?.Id ?? 0, store.Id);
            _cachedCurrency = null;
        }

        /// <summary>
        /// This always returns the language with the lowest Id. nopCommerce chooses from the
        /// customer's saved language, the URL or the browser.
        /// </summary>
        public Task<Language> GetWorkingLanguageAsync() =>
            Task.FromResult(_languageRepository.Table.OrderBy(l => l.Id).FirstOrDefault());
    }

    public class WebStoreContext : IStoreContext
    {
        public const string StoreScopeCookieName = ".Nop.StoreScope";
        public const string StoreScopeQueryName = "storeScope";

        private readonly IStoreService _storeService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebStoreContext(IStoreService storeService, IHttpContextAccessor httpContextAccessor)
        {
            _storeService = storeService;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// This always returns the first store, whatever the request host. nopCommerce picks the
        /// store whose hosts match the request.
        /// </summary>
        public async Task<Store> GetCurrentStoreAsync() =>
            (await _storeService.GetAllStoresAsync()).FirstOrDefault() ?? throw new Exception("No store could be loaded");

        /// <summary>The store whose settings the admin pages edit: 0 = all stores.</summary>
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            // nopCommerce keeps the admin scope in a customer attribute and gives 0 when there is
            // only one store. This stub uses the query string and a cookie instead.
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null)
                return 0;
            var value = httpContext.Request.Query[StoreScopeQueryName].FirstOrDefault();
            if (value != null && !httpContext.Response.HasStarted)
                httpContext.Response.Cookies.Append(StoreScopeCookieName, value, new CookieOptions { HttpOnly = true, Path = "/" });
            value ??= httpContext.Request.Cookies[StoreScopeCookieName];
            if (!int.TryParse(value, out var storeId) || storeId <= 0)
                return 0;
            return await _storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreService storeService)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
        }

        private HttpRequest Request => _httpContextAccessor.HttpContext?.Request;

        /// <summary>scheme://host/ of the request (https when useSsl), else the store URL; always with a trailing slash.</summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = Request;
            string storeLocation;
            if (request != null && request.Host.HasValue)
            {
                var ssl = useSsl ?? request.IsHttps;
                storeLocation = $"{(ssl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp)}{Uri.SchemeDelimiter}{request.Host}{request.PathBase}";
            }
            else
                storeLocation = _storeService.GetAllStoresAsync().GetAwaiter().GetResult().FirstOrDefault()?.Url
                    ?? throw new Exception("Current store cannot be loaded");
            return $"{storeLocation.TrimEnd('/')}/";
        }

        public string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false)
        {
            var request = Request;
            if (request == null)
                return string.Empty;
            var pageUrl = $"{GetStoreLocation(useSsl).TrimEnd('/')}{request.Path}";
            if (includeQueryString)
                pageUrl += request.QueryString;
            return lowercaseUrl ? pageUrl.ToLowerInvariant() : pageUrl;
        }

        public string GetCurrentIpAddress()
        {
            var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
            if (address == null)
                return string.Empty;
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            return System.Net.IPAddress.IPv6Loopback.Equals(address) ? System.Net.IPAddress.Loopback.ToString() : address.ToString();
        }
    }
}

namespace Nop.Web.Framework.Themes
{
    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// The theme name is fixed. nopCommerce reads it from the customer's choice and the store
        /// settings.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; } = true;
    }

    public class NotificationService : INotificationService
    {
        /// <summary>TempData key of the notifications (JSON list of NotifyData) that the layouts show.</summary>
        public const string NotificationListKey = "NotificationList";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private void Add(NotifyType type, string message, bool encode)
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
                return;
            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var messages = tempData.TryGetValue(NotificationListKey, out var stored) && stored is string json
                ? JsonConvert.DeserializeObject<List<NotifyData>>(json)
                : new List<NotifyData>();
            messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[NotificationListKey] = JsonConvert.SerializeObject(messages);
        }

        /// <summary>
        /// nopCommerce also has an ErrorNotification overload taking an Exception, which this stub
        /// lacks.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);
    }
}

namespace Nop.Services.Security
{
    public class PermissionService : IPermissionService
    {
        private readonly Nop.Core.IWorkContext _workContext;

        public PermissionService(Nop.Core.IWorkContext workContext)
        {
            _workContext = workContext;
        }

        /// <summary>
        /// The permission name is ignored: admins pass every check and all others fail. nopCommerce
        /// checks the named permission against the customer's roles.
        /// </summary>
        public async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            (await _workContext.GetCurrentCustomerAsync()).IsAdmin;
    }
}

namespace Nop.Services.Events
{
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>Awaits every consumer in turn; a consumer's failure is logged, the others still run.</summary>
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    var logger = _serviceProvider.GetService<ILogger>();
                    if (logger != null)
                        await logger.ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}
