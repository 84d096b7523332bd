/*
 * Loads every DLL in a folder, records each distinct assembly once, and later scans the recorded
 * assemblies for public concrete types with a parameterless constructor that implement a requested
 * type. Load failures and type-read failures are logged for each file or assembly and then
 * skipped, so one bad plugin does not stop the others. Every CreateInstances call creates new
 * instances.
 */
using System.Reflection;
using BelreTo.Logging;

namespace BelreTo.Core
{
    /// <summary>插件装配加载器：加载目录中的全部 *.dll，并为各管理器创建实现某接口的插件实例。</summary>
    public class PluginLoader
    {
        public static PluginLoader Instance { get; } = new PluginLoader();

        private readonly List<Assembly> _assemblies = new List<Assembly>();

        /// <summary>
        /// Returns an array snapshot taken under the lock, so CreateInstances can enumerate it
        /// while LoadFrom adds assemblies.
        /// </summary>
        public IReadOnlyList<Assembly> Assemblies { get { lock (_assemblies) return _assemblies.ToArray(); } }

        /// <summary>加载目录中的插件；目录不存在时什么也不加载。同一装配只登记一次。</summary>
        public void LoadFrom(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.dll"))
            {
                try
                {
                    var asm = Assembly.LoadFrom(file);
                    lock (_assemblies)
                    {
                        // Assembly.LoadFrom returns the already loaded assembly for a repeated
                        // path, so loading the same folder again adds nothing and logs nothing
                        // new.
                        if (_assemblies.Contains(asm)) continue;
                        _assemblies.Add(asm);
                    }
                    PluginLogger.Log(nameof(PluginLoader), $"已加载插件: {asm.GetName().Name}");
                }
                catch (Exception ex)
                {
                    PluginLogger.Log(nameof(PluginLoader), $"插件加载失败: {Path.GetFileName(file)} - {ex.Message}");
                }
            }
        }

        /// <summary>为每个实现 T 的公开、非抽象、带无参构造的插件类型创建一个实例。</summary>
        public List<T> CreateInstances<T>()
        {
            var list = new List<T>();
            foreach (var asm in Assemblies)
            {
                Type[] types;
                try { types = asm.GetExportedTypes(); }
                catch (Exception ex)
                {
                    PluginLogger.Log(nameof(PluginLoader), $"读取插件类型失败: {asm.GetName().Name} - {ex.Message}");
                    continue;
                }
                foreach (var t in types)
                {
                    // Interfaces count as abstract and are skipped; an exception thrown by a
                    // plugin constructor propagates to the caller.
                    if (t.IsAbstract || !typeof(T).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null) continue;
                    list.Add((T)Activator.CreateInstance(t));
                }
            }
            return list;
        }
    }
}
