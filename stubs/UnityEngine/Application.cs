// Stand-in for Unity's Application: plain values the host side may set.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying { get; set; } = true;
    }
}
