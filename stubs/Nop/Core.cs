// Stand-in for nopCommerce's Nop.Core: the base types, contexts, helpers, caching and infrastructure
// members that the plugin uses, with plain in-memory behaviour.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false);
        string GetCurrentIpAddress();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Currency> GetWorkingCurrencyAsync();
        Task<Language> GetWorkingLanguageAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task SetWorkingCurrencyAsync(Currency currency);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public static class CommonHelper
    {
        public static T To<T>(object value) => (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        public static bool IsValidEmail(string email) => !string.IsNullOrWhiteSpace(email) && System.Text.RegularExpressions.Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$"); // payment controller
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes.ToList();
        }

        public string Key { get; set; }
        public List<string> Prefixes { get; } = new();
        public int CacheTime { get; set; } = 60;

        /// <summary>
        /// Only Key is formatted with the parameters, unlike the real CacheKey.Create, which
        /// formats each prefix too; the prefixes here keep their placeholders.
        /// </summary>
        public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var key = new CacheKey(Key, Prefixes.ToArray());
            if (keyObjects.Any())
                key.Key = string.Format(key.Key, keyObjects.Select(createCacheKeyParameters).ToArray());
            return key;
        }
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task ClearAsync();
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>In-memory static cache.</summary>
    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        /// <summary>
        /// CacheTime is ignored here and entries never expire, unlike the real manager, which drops
        /// them after CacheTime minutes and does not cache at all when CacheTime is zero or less. A
        /// null result is not stored, so acquire runs again on the next call.
        /// </summary>
        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var value))
                return (T)value;
            var result = await acquire();
            if (result != null)
                _items[key.Key] = result;
            return result;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _items.Clear();
            return Task.CompletedTask;
        }

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            cacheKey.Create(p => p is BaseEntity e ? e.Id : p, cacheKeyParameters);
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marker of a settings class (loaded and saved through ISettingService).</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
        long FileLength(string path);
        void DeleteFile(string filePath);
        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    /// <summary>File provider rooted at the host's content root.</summary>
    public class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(string root) => Root = root;

        public string Root { get; }

        public string MapPath(string path) =>
            Path.Combine(Root, path.TrimStart('~').TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar));

        public bool FileExists(string filePath) => File.Exists(filePath);
        public long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : -1;
        public void DeleteFile(string filePath) => File.Delete(filePath);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }

    public interface IEngine
    {
        T Resolve<T>(IServiceScope scope = null) where T : class;
        object Resolve(Type type, IServiceScope scope = null);
    }

    /// <summary>Resolves services from the current request's scope, else from the root provider.</summary>
    public class NopEngine : IEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        private IServiceProvider GetProvider(IServiceScope scope)
        {
            if (scope != null)
                return scope.ServiceProvider;
            var accessor = ServiceProvider?.GetService<IHttpContextAccessor>();
            return accessor?.HttpContext?.RequestServices ?? ServiceProvider;
        }

        public T Resolve<T>(IServiceScope scope = null) where T : class => (T)Resolve(typeof(T), scope);

        public object Resolve(Type type, IServiceScope scope = null) => GetProvider(scope).GetService(type);
    }

    public static class EngineContext
    {
        private static IEngine _engine;

        public static IEngine Current => _engine ??= new NopEngine();

        public static void Replace(IEngine engine) => _engine = engine;
    }
}
