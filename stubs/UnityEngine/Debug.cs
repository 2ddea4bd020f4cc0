// A stand-in for the Unity engine: its log, written to the console (the Player prints it).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Where the lines go; the console unless a host points it elsewhere.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public static void Log(object message) => Sink?.Invoke(Convert.ToString(message));
        public static void LogWarning(object message) => Sink?.Invoke("Warning: " + message);
        public static void LogError(object message) => Sink?.Invoke("Error: " + message);
        public static void LogException(Exception exception) => Sink?.Invoke("Exception: " + exception);
    }
}
