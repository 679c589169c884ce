/*
 * Each closed Singleton<T> has its own static slot, every constructor call overwrites it, and
 * Instance is null before the first construction.
 */
namespace Lanrilin.Magma.Playout.Core.Plugins {
    /// <summary>
    /// Storing singleton instances
    /// </summary>
    public class Singleton<T> where T : class {
        private static T s_Instance;

        public Singleton() {
            s_Instance = this as T;
        }

        public static T Instance { get { return s_Instance; } }
    }
}
