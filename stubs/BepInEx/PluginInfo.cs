// Stand-in for BepInEx's PluginInfo (BepInEx): what the chainloader knows of a loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        /// <summary>The plug-in component; null while it is not loaded.</summary>
        public BaseUnityPlugin Instance { get; set; }
        /// <summary>The file path of the plug-in's assembly.</summary>
        public string Location { get; set; }

        public override string ToString()
        {
            return Metadata == null ? base.ToString() : Metadata.Name + " " + Metadata.Version;
        }
    }
}
