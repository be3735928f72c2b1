// Stand-in for BepInEx: the chainloader, reduced to loading one plugin type onto a new GameObject.
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static string PendingLocation { get; private set; }

        public static T LoadPlugin<T>(string location) where T : BaseUnityPlugin
        {
            PendingLocation = location;
            try { return new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>(); }
            finally { PendingLocation = null; }
        }
    }
}
