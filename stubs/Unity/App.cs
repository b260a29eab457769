// Stand-in for Unity's application-level statics: screen size, cursor, data path, layers and the
// search over loaded objects.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType(typeof(T), true).Cast<T>().ToArray();
    }

    public struct LayerMask
    {
        /// <summary>The project's layers by name; unnamed layers answer -1.</summary>
        public static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        { ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5, ["MapRadar"] = 14 };
        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int l) ? l : -1;
    }
}
