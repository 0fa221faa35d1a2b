/*
 * Finds where a plugin view file lives by checking theme folders in a fixed order, and caches the
 * chosen path for each working theme and file. GetViewPathAsync normalizes the view name and
 * builds a path under the plugin's theme folder, then passes it to GetThemesPathAsync, which does
 * the lookup.
 */
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The check ignores case, so "Confirm.CSHTML" is left as it is and "Confirm" becomes
        // "Confirm.cshtml".
        if (!viewname.EndsWith(".cshtml", System.StringComparison.InvariantCultureIgnoreCase)) {
            viewname = viewname + ".cshtml";
        }

        return await GetThemesPathAsync(PluginLog.ThemeFolderName + "/Views/" + viewname);
    }

    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        // The key combines the working theme name and the file, so switching themes never returns
        // another theme's cached path.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        // The factory runs only on a cache miss, and its file-existence checks are skipped on
        // later calls. The fourth location is returned without checking that it exists, so a path
        // is always produced and cached.
        return await _staticCacheManager.GetAsync(cacheKey, () => {
            var _fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();

            //first fallback for plugins: check custom theme folder
            string themelocation = "Themes/" + currentThemeName + "/" + file;
            if (!_fileProvider.FileExists(_fileProvider.MapPath(themelocation))) {
                //second fallback for plugins: check default theme folder
                themelocation = "Themes/DefaultClean/" + file;
                if (!_fileProvider.FileExists(_fileProvider.MapPath(themelocation))) {
                    //third fallback for plugins: check current theme folder inside the plugin folder
                    themelocation = PluginLog.Folder + "/Themes/" + currentThemeName + "/" + file;
                    if (!_fileProvider.FileExists(_fileProvider.MapPath(themelocation))) {
                        //fourth fallback for plugins: check default theme folder inside the plugin folder
                        themelocation = PluginLog.Folder + "/Themes/DefaultClean/" + file;
                    }
                }
            }

            return themelocation;
        });
    }
}
