// Stand-in for the game's console variables: the plug-in imports the namespace RoR2.ConVar and uses
// nothing in it, so it holds only the base type.
namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
    }
}
