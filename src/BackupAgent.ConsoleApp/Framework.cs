/*
 * Singleton holds one shared instance per type, built with that type's parameterless constructor.
 */
namespace BackupAgent.Known.Objects.Framework
{
    public delegate T Function<T>();

    public static class Singleton<T> where T : new()
    {
        public static readonly T Instance = new T();
    }
}
