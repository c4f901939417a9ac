// Stand-in for the game's own TextMeshPro text component (a plain TextMeshProUGUI).
namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI
    {
    }
}
