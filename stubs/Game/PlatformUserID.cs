// Stand-in for the host game's PlatformUserID (global namespace): who a map pin was made by.
public struct PlatformUserID
{
    public string m_platform;
    public string m_userID;

    public PlatformUserID(string platform, string userID)
    {
        m_platform = platform;
        m_userID = userID;
    }

    public override string ToString() => m_platform + "_" + m_userID;
}
