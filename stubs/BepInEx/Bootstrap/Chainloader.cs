// Stand-in for BepInEx: the chainloader, reduced to loading one plugin type onto a new GameObject.
using System;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        [ThreadStatic] private static string s_pending;
        internal static string PendingLocation { get { return s_pending; } }

        public static T LoadPlugin<T>(string location) where T : BaseUnityPlugin
        {
            string previous = s_pending;
            s_pending = location;
            try
            {
                var go = new UnityEngine.GameObject(typeof(T).Name);
                return go.AddComponent<T>();
            }
            finally { s_pending = previous; }
        }
    }
}
