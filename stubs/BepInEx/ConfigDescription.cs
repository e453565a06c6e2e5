// Stand-in for BepInEx's ConfigDescription (BepInEx.Configuration): a setting's text, accepted values and tags.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Objects for other plug-ins (e.g. ConfigurationManagerAttributes).</summary>
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }
}
