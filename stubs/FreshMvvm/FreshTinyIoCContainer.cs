// Stand-in for FreshTinyIoC (part of FreshMvvm, not served here): a container with type and
// instance registrations, singletons and constructor injection (greediest resolvable constructor).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FreshTinyIoC
{
    /// <summary>Thrown when a type can't be resolved.</summary>
    public class FreshTinyIoCResolutionException : Exception
    {
        /// <summary>Creates the exception for the given type.</summary>
        public FreshTinyIoCResolutionException(Type type, Exception inner = null)
            : base("Unable to resolve type: " + type.FullName, inner)
        {
        }
    }

    /// <summary>One registration; AsSingleton makes it keep its first instance.</summary>
    public sealed class RegisterOptions
    {
        internal RegisterOptions(Type implementation, object instance)
        {
            Implementation = implementation;
            Instance = instance;
        }

        internal Type Implementation { get; }

        internal object Instance { get; set; }

        internal bool IsSingleton { get; private set; }

        /// <summary>Resolves always return the same instance.</summary>
        public RegisterOptions AsSingleton()
        {
            IsSingleton = true;
            return this;
        }
    }

    /// <summary>The IoC container.</summary>
    public sealed class FreshTinyIoCContainer
    {
        private readonly Dictionary<Type, RegisterOptions> _registrations = new Dictionary<Type, RegisterOptions>();

        /// <summary>The app's container.</summary>
        public static FreshTinyIoCContainer Current { get; } = new FreshTinyIoCContainer();

        /// <summary>Maps TInterface to TImpl, built with constructor injection (a new one each resolve unless AsSingleton).</summary>
        public RegisterOptions Register<TInterface, TImpl>()
            where TInterface : class
            where TImpl : class, TInterface
        {
            return Add(typeof(TInterface), new RegisterOptions(typeof(TImpl), null));
        }

        /// <summary>Registers an instance for T, replacing any earlier registration of T.</summary>
        public RegisterOptions Register<T>(T instance) where T : class
        {
            return Add(typeof(T), new RegisterOptions(instance.GetType(), instance).AsSingleton());
        }

        /// <summary>Resolves T; throws FreshTinyIoCResolutionException if it can't.</summary>
        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        /// <summary>Resolves T, or returns false when it can't be resolved.</summary>
        public bool TryResolve<T>(out T resolvedType) where T : class
        {
            resolvedType = CanResolve(typeof(T), new HashSet<Type>()) ? Resolve<T>() : null;
            return resolvedType != null;
        }

        /// <summary>Resolves a registered type, or builds an unregistered concrete class.</summary>
        public object Resolve(Type type)
        {
            var registration = Find(type);
            if (registration == null)
            {
                return Build(type);
            }
            if (!registration.IsSingleton)
            {
                return Build(registration.Implementation);
            }
            lock (registration)
            {
                return registration.Instance ?? (registration.Instance = Build(registration.Implementation));
            }
        }

        private RegisterOptions Add(Type type, RegisterOptions registration)
        {
            lock (_registrations)
            {
                _registrations[type] = registration;
            }
            return registration;
        }

        private RegisterOptions Find(Type type)
        {
            lock (_registrations)
            {
                return _registrations.TryGetValue(type, out var registration) ? registration : null;
            }
        }

        private static bool IsBuildable(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
                && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type);
        }

        private bool CanResolve(Type type, HashSet<Type> visiting)
        {
            if (Find(type) is RegisterOptions registration)
            {
                return registration.Instance != null || CanBuild(registration.Implementation, visiting);
            }
            return CanBuild(type, visiting);
        }

        private bool CanBuild(Type type, HashSet<Type> visiting)
        {
            if (!IsBuildable(type) || !visiting.Add(type))
            {
                return false;
            }
            var result = type.GetConstructors().Any(c => CanUse(c, visiting));
            visiting.Remove(type);
            return result;
        }

        private bool CanUse(ConstructorInfo constructor, HashSet<Type> visiting)
        {
            return constructor.GetParameters().All(p => p.HasDefaultValue || CanResolve(p.ParameterType, visiting));
        }

        private object Build(Type type)
        {
            var constructor = IsBuildable(type)
                ? type.GetConstructors()
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault(c => CanUse(c, new HashSet<Type> { type }))
                : null;
            if (constructor == null)
            {
                throw new FreshTinyIoCResolutionException(type);
            }
            var arguments = constructor.GetParameters()
                .Select(p => !p.HasDefaultValue || CanResolve(p.ParameterType, new HashSet<Type>()) ? Resolve(p.ParameterType) : p.DefaultValue)
                .ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e)
            {
                throw new FreshTinyIoCResolutionException(type, e.InnerException);
            }
        }
    }
}
