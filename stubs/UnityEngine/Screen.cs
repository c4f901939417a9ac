// Stand-in for Unity's Screen: the size is set by the host side.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }
}
