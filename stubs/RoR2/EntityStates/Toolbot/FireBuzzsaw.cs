// Stand-in for the game's MUL-T buzzsaw firing state (only its type is looked at).
namespace EntityStates.Toolbot
{
    public class FireBuzzsaw : BaseSkillState
    {
    }
}
