using System;
using System.Collections.Concurrent;

namespace Runtime
{
    /// <summary>
    /// Lightweight service locator retaining registered service instances.
    /// </summary>
    public static class Services
    {
        /// <summary>
        /// Keyed by the exact type argument given to Register, so a service registered under a
        /// concrete class is not found by Get of its interface.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object> _registry = new();

        /// <summary>
        /// Register a service instance keyed by its type parameter.
        /// </summary>
        public static void Register<T>(T instance) where T : class
        {
            if (instance == null) return;
            // Indexer assignment replaces any earlier instance for the same type, so the last
            // registration wins.
            _registry[typeof(T)] = instance;
        }

        /// <summary>
        /// Resolve a previously registered service instance.
        /// </summary>
        public static T? Get<T>() where T : class
        {
            // Returns null when nothing is registered for the type.
            return _registry.TryGetValue(typeof(T), out var service)
                ? service as T
                : null;
        }
    }
}
