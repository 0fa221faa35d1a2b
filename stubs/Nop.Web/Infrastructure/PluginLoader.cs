// Stand-in for nopCommerce's plugin loading (PluginManager/ApplicationPartManagerExtensions): reads each
// Plugins/*/plugin.json into a PluginDescriptor, loads the assembly named by FileName and resolves the other
// assemblies of the plugin folders on demand.
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json;
using Nop.Services.Plugins;

namespace Nop.Web.Infrastructure
{
    public static class PluginLoader
    {
        private static readonly List<string> _pluginFolders = new();
        private static bool _resolvingAdded;

        public static IList<PluginDescriptor> LoadPlugins(string pluginsPath)
        {
            var descriptors = new List<PluginDescriptor>();
            if (!Directory.Exists(pluginsPath))
                return descriptors;

            foreach (var folder in Directory.GetDirectories(pluginsPath).OrderBy(folder => folder))
            {
                var descriptionFile = Path.Combine(folder, "plugin.json");
                if (!File.Exists(descriptionFile))
                    continue;
                var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(descriptionFile));
                var assemblyFile = string.IsNullOrEmpty(descriptor?.FileName) ? null : Path.Combine(folder, descriptor.FileName);
                if (assemblyFile == null || !File.Exists(assemblyFile))
                {
                    Console.WriteLine($"[nop] Plugin folder '{folder}': the assembly named in plugin.json is missing; skipped.");
                    continue;
                }

                AddResolving(folder);
                var assembly = LoadAssembly(assemblyFile);
                descriptor.OriginalAssemblyFile = assemblyFile;
                descriptor.ReferencedAssembly = assembly;
                descriptor.PluginType = GetTypes(assembly, typeof(IPlugin)).FirstOrDefault()
                    ?? throw new Exception($"Plugin '{descriptor.SystemName}': no class implementing IPlugin in {descriptor.FileName}");
                // Every descriptor comes back as not installed, whereas nopCommerce's plugin
                // manager marks plugins installed from its stored list of installed plugins.
                descriptor.Installed = false;
                descriptors.Add(descriptor);
            }
            return descriptors;
        }

        /// <summary>Loads an assembly into the default context, reusing it when a host was built before in this process.</summary>
        private static Assembly LoadAssembly(string assemblyFile)
        {
            var name = AssemblyName.GetAssemblyName(assemblyFile).Name;
            return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(a => a.GetName().Name == name)
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(assemblyFile));
        }

        private static void AddResolving(string folder)
        {
            lock (_pluginFolders)
            {
                if (!_pluginFolders.Contains(folder))
                    _pluginFolders.Add(folder);
                if (_resolvingAdded)
                    return;
                _resolvingAdded = true;
            }
            AssemblyLoadContext.Default.Resolving += (context, assemblyName) =>
            {
                string[] folders;
                lock (_pluginFolders)
                    folders = _pluginFolders.ToArray();
                foreach (var pluginFolder in folders)
                {
                    var file = Path.Combine(pluginFolder, assemblyName.Name + ".dll");
                    if (File.Exists(file))
                        return context.LoadFromAssemblyPath(Path.GetFullPath(file));
                }
                return null;
            };
        }

        /// <summary>Concrete classes of an assembly that implement a type (or a closed form of an open generic interface).</summary>
        public static IEnumerable<Type> GetTypes(Assembly assembly, Type implementedType)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(type => type != null).ToArray();
            }
            return types.Where(type => type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition &&
                (implementedType.IsGenericTypeDefinition
                    ? type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == implementedType)
                    : implementedType.IsAssignableFrom(type)));
        }
    }
}
