// Stand-in for Unity UI's layout rebuild. There is no layout engine: sizes and places are what the
// code or the host side set, so a rebuild only accepts the call.
namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
