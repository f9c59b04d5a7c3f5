// Stand-in for Unity's UnityEngine.Screen (the engine cannot be had here): a 1920 x 1080 window unless the host calls SetResolution.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static float dpi => 96f;

        public static bool fullScreen { get; set; } = true;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }
}
