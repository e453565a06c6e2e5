// Stand-in for Jotunn's ConfigurationManagerAttributes (global namespace): tags a config entry, e.g. as admin-only.
public class ConfigurationManagerAttributes
{
    /// <summary>Only admins may change the entry; its value comes from the server.</summary>
    public bool IsAdminOnly;
}
