// A stand-in for the Unity engine: the window, the displays, the cursor and the clipboard. There is
// no real window: the values are held, so a SetResolution call makes Screen report the new size and
// mode. The machine shows one 1920 x 1080 display.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public struct Resolution
    {
        public int width;
        public int height;

        public override string ToString() => width + " x " + height;
    }

    public struct DisplayInfo
    {
        public string name;
        public int width;
        public int height;
        /// <summary>The sizes this display offers.</summary>
        public Resolution[] resolutions;
    }

    public static class Screen
    {
        private static readonly List<DisplayInfo> _displays = new List<DisplayInfo>();
        private static int _mainDisplay;

        static Screen()
        {
            Reset();
        }

        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; }

        public static Resolution[] resolutions => (Resolution[])_displays[_mainDisplay].resolutions.Clone();

        /// <summary>The display's own size, except in exclusive full screen, where it is the window's.</summary>
        public static Resolution currentResolution
        {
            get
            {
                DisplayInfo display = _displays[_mainDisplay];
                return fullScreenMode == FullScreenMode.ExclusiveFullScreen
                    ? new Resolution { width = width, height = height }
                    : new Resolution { width = display.width, height = display.height };
            }
        }

        public static DisplayInfo mainWindowDisplayInfo => _displays[_mainDisplay];

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.AddRange(_displays);
        }

        /// <summary>Moves the window to the display (found by name and size); the move is done at once.</summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            for (int i = 0; i < _displays.Count; i++)
            {
                if (_displays[i].name == display.name && _displays[i].width == display.width && _displays[i].height == display.height)
                {
                    _mainDisplay = i;
                }
            }
            AsyncOperation operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        /// <summary>One 1920 x 1080 display named "Display 1", offering the common sizes up to its own; the window fills it.</summary>
        internal static void Reset()
        {
            Resolution[] sizes =
            {
                new Resolution { width = 1280, height = 720 },
                new Resolution { width = 1366, height = 768 },
                new Resolution { width = 1600, height = 900 },
                new Resolution { width = 1920, height = 1080 }
            };
            _displays.Clear();
            _displays.Add(new DisplayInfo { name = "Display 1", width = 1920, height = 1080, resolutions = sizes });
            _mainDisplay = 0;
            width = 1920;
            height = 1080;
            fullScreenMode = FullScreenMode.FullScreenWindow;
        }
    }

    public enum CursorMode
    {
        Auto,
        ForceSoftware
    }

    public static class Cursor
    {
        /// <summary>The texture the cursor shows; null for the system's own.</summary>
        internal static Texture2D Texture { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Texture = texture;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, held in memory.</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
