// Stand-in for nopCommerce's SettingService: settings per store in memory (store 0 = all stores), keys
// "typename.propertyname" in lower case, the store-specific value overriding the shared one.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services
{
    /// <summary>Converts setting and attribute values to and from their stored text.</summary>
    public static class StoredValueConverter
    {
        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(Guid) || type == typeof(TimeSpan);
        }

        public static string ToText(object value, Type type)
        {
            if (value == null)
                return null;
            // Lists are written as JSON here, whereas nopCommerce writes them comma-separated
            // through its list converter; TryFromText reads either form.
            return IsSimple(type) ? TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) : JsonConvert.SerializeObject(value);
        }

        public static bool TryFromText(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
                return false;
            if (IsSimple(type))
            {
                var converter = TypeDescriptor.GetConverter(type);
                if (!converter.IsValid(text))
                    return false;
                value = converter.ConvertFromInvariantString(text);
                return true;
            }
            if (string.IsNullOrWhiteSpace(text))
                return true;
            var trimmed = text.TrimStart();
            //lists may also be stored comma-separated, as nopCommerce's list converter does
            if (!trimmed.StartsWith("[") && !trimmed.StartsWith("{") && type.IsGenericType &&
                typeof(System.Collections.IList).IsAssignableFrom(type))
            {
                var itemType = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (TryFromText(part, itemType, out var item))
                        list.Add(item);
                value = list;
                return true;
            }
            try
            {
                value = JsonConvert.DeserializeObject(text, type);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}

namespace Nop.Services.Configuration
{
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}";

        private static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            (keySelector.Body as MemberExpression)?.Member as PropertyInfo
            ?? throw new ArgumentException($"Expression '{keySelector}' refers to a field, not a property.");

        public virtual Setting GetSetting(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            key = key.Trim().ToLowerInvariant();
            var settings = _settingRepository.Table.Where(s => s.Name == key).ToList();
            var setting = settings.FirstOrDefault(s => s.StoreId == storeId);
            if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
                setting = settings.FirstOrDefault(s => s.StoreId == 0);
            return setting;
        }

        public virtual async Task SetSettingAsync(Type type, string key, object value, int storeId = 0)
        {
            key = key.Trim().ToLowerInvariant();
            var valueText = StoredValueConverter.ToText(value, type) ?? string.Empty;
            var setting = GetSetting(key, storeId);
            if (setting != null)
            {
                setting.Value = valueText;
                await _settingRepository.UpdateAsync(setting);
            }
            else
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = valueText, StoreId = storeId });
        }

        public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var prop in type.GetProperties())
            {
                if (!prop.CanRead || !prop.CanWrite)
                    continue;
                var text = await GetSettingByKeyAsync<string>(GetKey(type, prop.Name), storeId: storeId, loadSharedValueIfNotFound: true);
                if (text == null)
                    continue;
                if (StoredValueConverter.TryFromText(text, prop.PropertyType, out var value))
                    prop.SetValue(settings, value, null);
            }
            return settings as ISettings;
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var prop in typeof(T).GetProperties())
            {
                if (!prop.CanRead || !prop.CanWrite)
                    continue;
                var value = prop.GetValue(settings, null);
                if (value != null)
                    await SetSettingAsync(prop.PropertyType, GetKey(typeof(T), prop.Name), value, storeId);
                else
                    await SetSettingAsync(typeof(string), GetKey(typeof(T), prop.Name), string.Empty, storeId);
            }
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            var prop = GetProperty(keySelector);
            var value = (TPropType)prop.GetValue(settings, null);
            if (value != null)
                await SetSettingAsync(typeof(TPropType), GetKey(typeof(T), prop.Name), value, storeId);
            else
                await SetSettingAsync(typeof(string), GetKey(typeof(T), prop.Name), string.Empty, storeId);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (storeId > 0)
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = GetKey(typeof(T), GetProperty(keySelector).Name).ToLowerInvariant();
            await _settingRepository.DeleteAsync(s => s.Name == key && s.StoreId == storeId);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var text = await GetSettingByKeyAsync<string>(GetKey(typeof(T), GetProperty(keySelector).Name), storeId: storeId);
            return text != null;
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = typeof(T).GetProperties().Select(p => GetKey(typeof(T), p.Name).ToLowerInvariant()).ToHashSet();
            await _settingRepository.DeleteAsync(s => keys.Contains(s.Name));
        }

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = GetSetting(key, storeId, loadSharedValueIfNotFound);
            // A stored value that cannot be converted to T gives defaultValue in this stub,
            // whereas nopCommerce converts it with no such fallback and throws.
            if (setting != null && StoredValueConverter.TryFromText(setting.Value, typeof(T), out var value))
                return Task.FromResult((T)value);
            return Task.FromResult(defaultValue);
        }

        public Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true) =>
            SetSettingAsync(typeof(T), key, value, storeId);

        /// <summary>
        /// Nothing is cached in this stub, so every read goes to the repository and the clearCache
        /// arguments above have no effect; nopCommerce caches settings and clears that cache here.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}
