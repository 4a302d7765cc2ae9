// Stand-in of the host program's add-in SDK: the container in which the host and its add-ins register their services.
using System;
using System.Collections.Concurrent;

namespace ElectricalAddinSDK.General
{
    /// <summary>
    /// Holds one instance a type, shared by the host and its add-ins.
    /// </summary>
    public static class AddinContainer
    {
        private static readonly ConcurrentDictionary<Type, object> instances = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Registers an instance, in place of the one registered before for that type.
        /// </summary>
        public static void Register<T>(T instance) where T : class
        {
            instances[typeof(T)] = instance;
        }

        /// <summary>
        /// Returns the instance registered for the type, or null.
        /// </summary>
        public static T Get<T>() where T : class
        {
            return instances.TryGetValue(typeof(T), out var instance) ? (T)instance : null;
        }
    }
}
