// A stand-in for the Unity engine: the running program, the machine it runs on and their settings.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer,
        OSXPlayer,
        LinuxPlayer,
        WindowsEditor,
        OSXEditor,
        LinuxEditor
    }

    public static class Application
    {
        /// <summary>The environment setting that points the data folder (PlayerPrefs) elsewhere.</summary>
        public const string DataPathVariable = "SHOWDOWN31_DATA";
        private static string _persistentDataPath;

        public static bool isEditor => false;
        public static string version => "1.0";
        public static bool runInBackground { get; set; }
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>Set by Quit; the host ends the program when it sees it.</summary>
        internal static bool QuitRequested { get; set; }

        public static void Quit()
        {
            // In this stub, Quit only raises a flag for the host to check, while Unity's player
            // stops right away.
            QuitRequested = true;
        }

        public static string persistentDataPath
        {
            get
            {
                // Unity's path is read-only and built from the company and product names, but this
                // stub takes SHOWDOWN31_DATA when it is not blank and lets a host set the path.
                if (_persistentDataPath == null)
                {
                    string configured = Environment.GetEnvironmentVariable(DataPathVariable);
                    _persistentDataPath = !string.IsNullOrWhiteSpace(configured) ? configured
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Showdown31");
                }
                return _persistentDataPath;
            }
            set { _persistentDataPath = value; }
        }
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();

        public static string deviceUniqueIdentifier
        {
            get
            {
                try
                {
                    return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
                }
                catch (IOException)
                {
                    return string.Empty;
                }
            }
        }
    }
}
