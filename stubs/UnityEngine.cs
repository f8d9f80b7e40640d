// Stand-in for UnityEngine, the game's engine: only what the plug-in and the game stand-in use.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public struct Color
    {
        /// <summary>
        /// Zero colour here, unlike Unity's opaque red.
        /// </summary>
        public static Color red => new Color();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
