// Stand-in for Unity's UnityEngine.Screen (the engine cannot be had here): a 1920 x 1080 window.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static float dpi => 96f;
    }
}
