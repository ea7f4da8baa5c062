// Stand-in for the Unity engine (UnityEngine): Screen, Cursor, legacy Input (no input), Assertions.
using System;

namespace UnityEngine
{
    internal static class MiscState
    {
        internal static void ResetState()
        {
            Screen.ResetState();
            Cursor.visible = true;
            Assertions.Assert.raiseExceptions = false;
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRate + "Hz";
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size starts at 1920 x 1080 and changes only through SetResolution, unlike Unity,
        /// which reports the real window size.
        /// </summary>
        private static int s_Width;
        private static int s_Height;

        public static int width
        {
            get { return s_Width; }
        }

        public static int height
        {
            get { return s_Height; }
        }

        public static FullScreenMode fullScreenMode { get; set; }

        public static Resolution currentResolution
        {
            get
            {
                // Always 1920 x 1080 at 60 Hz here, whatever SetResolution was given; Unity
                // reports the display's actual mode.
                Resolution resolution = new Resolution();
                resolution.width = 1920;
                resolution.height = 1080;
                resolution.refreshRate = 60;
                return resolution;
            }
        }

        public static Resolution[] resolutions
        {
            // One entry only, unlike Unity's list of every supported mode.
            get { return new[] { currentResolution }; }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size shows in width and height at once; Unity applies a resolution change
            // only after the current frame ends.
            s_Width = width;
            s_Height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void ResetState()
        {
            s_Width = 1920;
            s_Height = 1080;
            fullScreenMode = FullScreenMode.FullScreenWindow;
        }

        static Screen()
        {
            ResetState();
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public enum KeyCode
    {
        None = 0,
        KeypadPlus = 270
    }

    // Legacy input: the game reads its input through Rewired; here nothing is ever pressed and the
    // mouse rests at the centre of the screen (at a corner, the game camera would edge-scroll).
    public static class Input
    {
        public static Vector3 mousePosition
        {
            get { return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return false;
        }

        public static bool GetMouseButton(int button)
        {
            return false;
        }

        public static bool GetMouseButtonDown(int button)
        {
            return false;
        }

        public static bool GetMouseButtonUp(int button)
        {
            return false;
        }
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static bool raiseExceptions = false;
    }
}
