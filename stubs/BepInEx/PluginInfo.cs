// Stand-in for BepInEx's PluginInfo: what the loader knows about one loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>Full path of the plug-in's DLL.</summary>
        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }
}
