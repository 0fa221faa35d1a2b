// Stand-in for nopCommerce's application startup (NopEngine, the INopStartup chain, plugin manager, route
// publisher, installation): builds an ASP.NET Core app that registers the host services, loads each
// Plugins/*/plugin.json plugin as nopCommerce does, seeds the demo data and installs the plugins.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.WebEncoders;
using Newtonsoft.Json.Serialization;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;
using ILogger = Nop.Services.Logging.ILogger;

namespace Nop.Web
{
    public static class NopHost
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        /// <summary>This project's folder (recorded at build time), the default content root.</summary>
        public static string ProjectDirectory =>
            typeof(NopHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "NopWebProjectDirectory")?.Value ?? AppContext.BaseDirectory;

        /// <summary>Builds the host (not started). Plugins are loaded from {contentRoot}/Plugins.</summary>
        public static WebApplication Create(string[] args, string contentRoot = null)
        {
            args ??= Array.Empty<string>();
            var contentRootInArgs = args.Any(a => a.StartsWith("--contentRoot", StringComparison.OrdinalIgnoreCase));
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ApplicationName = typeof(NopHost).Assembly.GetName().Name,
                ContentRootPath = contentRootInArgs ? null : contentRoot ?? ProjectDirectory
            });
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls(DefaultUrl);
            var storeUrl = (builder.Configuration["urls"] ?? DefaultUrl).Split(';')[0].TrimEnd('/') + "/";
            builder.Host.UseDefaultServiceProvider(options =>
            {
                options.ValidateScopes = false;
                options.ValidateOnBuild = false;
            });

            var services = builder.Services;
            var rootPath = builder.Environment.ContentRootPath;
            // Keys are kept only in memory, so session cookies and other protected data from
            // before a restart can no longer be read, unlike the real host, which persists its
            // keys to disk.
            services.AddDataProtection().UseEphemeralDataProtectionProvider();
            services.Configure<WebEncoderOptions>(options => options.TextEncoderSettings = new TextEncoderSettings(UnicodeRanges.All));
            services.AddDistributedMemoryCache();
            services.AddSession(options =>
            {
                options.Cookie.Name = ".Nop.Session";
                options.Cookie.HttpOnly = true;
                options.Cookie.IsEssential = true;
            });
            services.AddHttpContextAccessor();
            var mvcBuilder = services.AddControllersWithViews()
                .AddSessionStateTempDataProvider()
                .AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver());

            //host services and the plugins
            var pluginsInfo = HostServices.AddHostServices(services, rootPath);
            services.AddScoped<Nop.Web.Factories.ShoppingCartModelFactory>();
            var pluginDescriptors = PluginLoader.LoadPlugins(Path.Combine(rootPath, "Plugins"));
            var startups = new List<INopStartup>();
            var assemblies = new List<Assembly> { typeof(IWorkContext).Assembly, typeof(NopHost).Assembly };
            foreach (var descriptor in pluginDescriptors)
            {
                var assembly = descriptor.ReferencedAssembly;
                assemblies.Add(assembly);
                mvcBuilder.AddApplicationPart(assembly);
                HostServices.AddPlugin(services, pluginsInfo, descriptor);
                foreach (var type in PluginLoader.GetTypes(assembly, typeof(INopStartup)))
                    startups.Add((INopStartup)Activator.CreateInstance(type));
            }
            startups = startups.OrderBy(startup => startup.Order).ToList();
            foreach (var startup in startups)
                startup.ConfigureServices(services, builder.Configuration);
            HostServices.AddSettings(services, assemblies);
            HostServices.AddConsumers(services, assemblies);

            var app = builder.Build();
            EngineContext.Replace(new NopEngine { ServiceProvider = app.Services });

            //pipeline
            var pluginsPath = Path.Combine(rootPath, "Plugins");
            if (Directory.Exists(pluginsPath))
                app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(pluginsPath), RequestPath = "/Plugins" });
            app.UseSession();
            foreach (var startup in startups)
                startup.Configure(app);
            app.UseRouting();
            var routeProviders = assemblies.SelectMany(assembly => PluginLoader.GetTypes(assembly, typeof(IRouteProvider)))
                .Select(type => (IRouteProvider)Activator.CreateInstance(type))
                .OrderByDescending(routeProvider => routeProvider.Priority)
                .ToList();
            foreach (var routeProvider in routeProviders)
                routeProvider.RegisterRoutes(app);
            app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
            app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

            //every start: seed the in-memory data, then install the plugins
            Task.Run(async () =>
            {
                await DataSeeder.SeedAsync(app.Services, storeUrl);
                // Each loaded plugin is installed again on every start, and a failure is only
                // logged, unlike the real host, where a plugin is installed once and stays
                // installed across restarts.
                await InstallPluginsAsync(app.Services, pluginDescriptors);
            }).GetAwaiter().GetResult();
            return app;
        }

        /// <summary>Installs each loaded plugin in a scope of its own, as a request would.</summary>
        private static async Task InstallPluginsAsync(IServiceProvider serviceProvider, IList<PluginDescriptor> descriptors)
        {
            foreach (var descriptor in descriptors)
            {
                using var scope = serviceProvider.CreateScope();
                var httpContextAccessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
                httpContextAccessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
                try
                {
                    await scope.ServiceProvider.GetRequiredService<IPluginService>().InstallPluginAsync(descriptor);
                }
                catch (Exception exception)
                {
                    await scope.ServiceProvider.GetRequiredService<ILogger>()
                        .ErrorAsync($"Plugin '{descriptor.SystemName}' could not be installed: {exception.Message}", exception);
                }
                finally
                {
                    httpContextAccessor.HttpContext = null;
                }
            }
        }
    }
}
