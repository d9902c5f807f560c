// Working replacement for MvvmCross 5's IoC (Mvx, MvxSingleton, creatable-type registration),
// written from this app's callers; NuGet here serves no MvvmCross.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MvvmCross.Platform.IoC
{
    /// <summary>
    /// The container: each type resolves to a factory; a class that is not registered is built
    /// through its constructor with the most parameters, each of them resolved in turn.
    /// </summary>
    public class MvxSimpleIoCContainer
    {
        public static MvxSimpleIoCContainer Instance { get; private set; } = new MvxSimpleIoCContainer();

        /// <summary>
        /// A new, empty container: every setup starts from one.
        /// </summary>
        public static void Initialize() => Instance = new MvxSimpleIoCContainer();

        readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();

        public void Register(Type type, Func<object> factory) => _factories[type] = factory;

        public void RegisterLazySingleton(Type type, Func<object> factory)
        {
            var lazy = new Lazy<object>(factory);
            _factories[type] = () => lazy.Value;
        }

        public object Resolve(Type type)
        {
            if (_factories.TryGetValue(type, out var factory))
                return factory();
            if (type.IsClass && !type.IsAbstract)
                return IocConstruct(type);
            throw new InvalidOperationException("Nothing is registered for " + type.FullName);
        }

        public object IocConstruct(Type type)
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault() ?? throw new InvalidOperationException("No public constructor on " + type.FullName);
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }
    }

    public class ServiceTypeAndImplementationTypePair
    {
        public ServiceTypeAndImplementationTypePair(List<Type> serviceTypes, Type implementationType)
        {
            ServiceTypes = serviceTypes;
            ImplementationType = implementationType;
        }

        public List<Type> ServiceTypes { get; }
        public Type ImplementationType { get; }
    }

    public static class MvxTypeExtensions
    {
        public static IEnumerable<Type> CreatableTypes(this Assembly assembly) =>
            assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.GetConstructors().Any());

        public static IEnumerable<Type> EndingWith(this IEnumerable<Type> types, string suffix) =>
            types.Where(t => t.Name.EndsWith(suffix, StringComparison.Ordinal));

        public static IEnumerable<ServiceTypeAndImplementationTypePair> AsInterfaces(this IEnumerable<Type> types) =>
            types.Select(t => new ServiceTypeAndImplementationTypePair(t.GetInterfaces().ToList(), t));

        /// <summary>
        /// One instance per implementation, built on first use and shared by all its interfaces.
        /// </summary>
        public static void RegisterAsLazySingleton(this IEnumerable<ServiceTypeAndImplementationTypePair> pairs)
        {
            foreach (var pair in pairs)
            {
                var implementation = pair.ImplementationType;
                var lazy = new Lazy<object>(() => MvxSimpleIoCContainer.Instance.IocConstruct(implementation));
                foreach (var service in pair.ServiceTypes)
                    MvxSimpleIoCContainer.Instance.Register(service, () => lazy.Value);
            }
        }
    }
}

namespace MvvmCross.Platform
{
    using MvvmCross.Platform.IoC;

    public static class Mvx
    {
        public static T Resolve<T>() where T : class => (T)MvxSimpleIoCContainer.Instance.Resolve(typeof(T));

        public static void RegisterSingleton<T>(T instance) where T : class =>
            MvxSimpleIoCContainer.Instance.Register(typeof(T), () => instance);

        /// <summary>
        /// The factory runs once, on the first Resolve.
        /// </summary>
        public static void RegisterSingleton<T>(Func<T> factory) where T : class =>
            MvxSimpleIoCContainer.Instance.RegisterLazySingleton(typeof(T), factory);

        public static void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom =>
            MvxSimpleIoCContainer.Instance.Register(typeof(TFrom), () => MvxSimpleIoCContainer.Instance.IocConstruct(typeof(TTo)));

        public static object IocConstruct(Type type) => MvxSimpleIoCContainer.Instance.IocConstruct(type);
    }
}

namespace MvvmCross.Platform.Core
{
    /// <summary>
    /// A platform singleton: the instance made last is the one that Instance gives.
    /// </summary>
    public abstract class MvxSingleton<TInterface> where TInterface : class
    {
        protected MvxSingleton()
        {
            Instance = this as TInterface;
        }

        public static TInterface Instance { get; private set; }
    }

    public interface IMvxMainThreadDispatcher
    {
        bool RequestMainThreadAction(System.Action action, bool maskExceptions = true);
    }
}
