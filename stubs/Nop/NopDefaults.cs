// Stand-in for nopCommerce's default cache keys that the plugin uses.
using Nop.Core.Caching;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
    }
}
