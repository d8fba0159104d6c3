// Stand-in for Il2CppInterop: the registry of injected types and Il2CppSystem.Action<T>. There is no
// IL2CPP runtime here, so a registered type is only remembered for AddComponent to check.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (registered) registered.Add(typeof(T));
        }

        public static bool IsTypeRegisteredInIl2Cpp(Type type)
        {
            lock (registered) return registered.Contains(type);
        }
    }
}

namespace Il2CppSystem
{
    public class Action<T>
    {
        readonly System.Action<T> action;

        Action(System.Action<T> action) => this.action = action;

        public static implicit operator Action<T>(System.Action<T> action) => new(action);

        public void Invoke(T value) => action(value);
    }
}
