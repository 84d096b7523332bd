// Stand-in for Prism.Ioc (container interfaces of Prism.Wpf / Prism.DryIoc; Prism is not served by this machine's NuGet).
using System.Reflection;

namespace Prism.Ioc
{
    /// <summary>注册导航目标。</summary>
    public interface IContainerRegistry
    {
        /// <summary>
        /// Prism's IContainerRegistry has many more members (Register, RegisterSingleton and
        /// others); this one declares only these two.
        /// </summary>
        void RegisterForNavigation<TView>();
        void RegisterForNavigation<TView, TViewModel>();
    }

    /// <summary>解析对象。</summary>
    public interface IContainerProvider
    {
        T Resolve<T>();
        object Resolve(Type type);
    }

    /// <summary>简易容器：已注册的单例直接返回，其余具体类经参数最多的公共构造函数创建（参数同样解析）。</summary>
    public class SimpleContainer : IContainerRegistry, IContainerProvider
    {
        private readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();

        /// <summary>导航名（视图类名）→ 视图类型与其视图模型类型（可为 null）。</summary>
        internal Dictionary<string, (Type View, Type ViewModel)> NavigationTargets { get; } = new Dictionary<string, (Type, Type)>();

        internal void RegisterInstance(Type type, object instance) => _singletons[type] = instance;

        public void RegisterForNavigation<TView>() => NavigationTargets[typeof(TView).Name] = (typeof(TView), null);

        public void RegisterForNavigation<TView, TViewModel>() => NavigationTargets[typeof(TView).Name] = (typeof(TView), typeof(TViewModel));

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (_singletons.TryGetValue(type, out var instance)) return instance;
            if (type.IsAbstract || type.IsInterface)
                throw new InvalidOperationException($"类型 {type.FullName} 未注册，无法创建");
            ConstructorInfo ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException($"类型 {type.FullName} 没有公共构造函数");
            // A dependency cycle here recurses until the stack overflows; DryIoc detects it and
            // throws.
            return ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }
}
