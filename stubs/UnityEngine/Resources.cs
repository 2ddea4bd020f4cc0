// A stand-in for the Unity engine: Resources.Load, reading the files under the "Resources" folder
// beside the game's assembly. A ScriptableObject is a JSON file "<path>.json" read into a new
// instance; a Texture2D is "<path>.png" (its size is read, no pixels are decoded). A path with no
// file gives null. An AudioClip is silent (there is no sound device) and has no file: the clip an
// asset names (the audio library's JSON) is made with that name. An asset loaded twice is the same
// object.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        private static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + ":" + path;
            if (_loaded.TryGetValue(key, out Object cached) && cached != null)
            {
                return (T)cached;
            }
            Object asset = typeof(ScriptableObject).IsAssignableFrom(typeof(T)) ? LoadScriptableObject(typeof(T), path)
                : typeof(T) == typeof(Texture2D) ? LoadTexture(path)
                : typeof(T) == typeof(AudioClip) ? new AudioClip()
                : null;
            if (asset != null)
            {
                asset.name = Path.GetFileName(path);
                _loaded[key] = asset;
            }
            return (T)asset;
        }

        /// <summary>An asset built into the engine, known by its name (the legacy UI font, for instance).</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = "builtin:" + typeof(T).FullName + ":" + path;
            if (!_loaded.TryGetValue(key, out Object asset) || asset == null)
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = Path.GetFileNameWithoutExtension(path);
                _loaded[key] = asset;
            }
            return (T)asset;
        }

        internal static void Reset() => _loaded.Clear();

        private static Object LoadScriptableObject(Type type, string path)
        {
            string file = Path.Combine(Folder, path + ".json");
            if (!File.Exists(file))
            {
                return null;
            }
            ScriptableObject asset = (ScriptableObject)Activator.CreateInstance(type, true);
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
            return asset;
        }

        private static Object LoadTexture(string path)
        {
            string file = Path.Combine(Folder, path + ".png");
            if (!File.Exists(file))
            {
                return null;
            }
            byte[] header = new byte[24];
            using (FileStream stream = File.OpenRead(file))
            {
                if (stream.Read(header, 0, header.Length) < header.Length || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
                {
                    Debug.LogError("Not a PNG image: " + file);
                    return null;
                }
            }
            int width = header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19];
            int height = header[20] << 24 | header[21] << 16 | header[22] << 8 | header[23];
            return new Texture2D(width, height);
        }
    }
}
