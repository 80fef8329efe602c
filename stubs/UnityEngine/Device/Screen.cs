// Stand-in for Unity's UnityEngine.Screen, Display, Resolution, FullScreenMode and QualitySettings: a fixed 1920x1080 display; SetResolution only stores.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        Windowed = 3
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return $"{width} x {height} @ {refreshRate}Hz";
        }
    }

    public sealed class Screen
    {
        private static int s_Width = Display.SystemWidth;
        private static int s_Height = Display.SystemHeight;

        public static int width => s_Width;

        public static int height => s_Height;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution => new Resolution { width = Display.SystemWidth, height = Display.SystemHeight, refreshRate = 60 };

        /// <summary>
        /// There is only ever one entry, where Unity lists every mode the monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { currentResolution };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = width;
            s_Height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public class Display
    {
        internal const int SystemWidth = 1920;
        internal const int SystemHeight = 1080;

        public static Display main { get; } = new Display();

        public int systemWidth => SystemWidth;

        public int systemHeight => SystemHeight;
    }

    public sealed class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
