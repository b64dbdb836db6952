// Stand-in for the Unity engine: only the members that src/TCPServer2.cs and its host call.
// Unity itself is not rebuilt; this lets the script build and run outside the engine.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.MemberwiseClone();
        }
    }

    public class GameObject : Object
    {
    }

    public class MonoBehaviour : Object
    {
        // Unity calls Start and Update by name, private ones too.
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(this, null);
        }
    }

    public static class Debug
    {
        public static void Log(object? message)
        {
            Console.WriteLine(message);
        }
    }

    // Read on the main thread, written from any thread.
    public static class PlayerPrefs
    {
        private static readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public static string? GetString(string key, string? defaultValue)
        {
            return values.TryGetValue(key, out string? value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            values[key] = value;
        }
    }
}

namespace UnityEngine.UI
{
}
