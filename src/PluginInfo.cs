/*
 * Compile-time constants that identify the plugin: its GUID, name, version, author, mod-site
 * identifiers and update manifest address.
 */
namespace WayhomeCoins;

public static class PluginInfo
{
    /// <summary>
    /// ModSettingsMenuRegistration uses this GUID as the key to register this mod's settings and to
    /// look them up.
    /// </summary>
    public const string PLUGIN_GUID = "IxtaVex.Romestead.WayhomeCoins";
    public const string PLUGIN_NAME = "WayhomeCoins";
    public const string PLUGIN_VERSION = "1.0.1";
    public const string PLUGIN_AUTHOR = "IxtaVex";
    public const string PLUGIN_AUTHOR_URL = "https://profile.example/id/modauthor/";
    public const int NEXUS_MODS_ID = 108;
    public const string THUNDERSTORE_TEAM = "IxtaVex_Romestead";
    public const string THUNDERSTORE_MOD_NAME = "WayhomeCoins";
    public const string UPDATE_MANIFEST_URL = "https://updates.example/versions/WayhomeCoins.json";
}
