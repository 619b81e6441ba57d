/*
 * Keeps the localization keys for the market coin's name and description and a localizer bound to
 * the plugin GUID; RegisterJson passes a translation file path to that localizer.
 */
using RomesteadLocalizationAPI.Api;

namespace WayhomeCoins;

internal static class I18n
{
    internal const string MarketCoinNameKey =
        "wayhomecoins:market_wayhome_coin*item:name";

    internal const string MarketCoinDescriptionKey =
        "wayhomecoins:market_wayhome_coin*item:description";

    public static readonly RomesteadLocalizer L =
        RomesteadLocalization.For(PluginInfo.PLUGIN_GUID);

    public static void RegisterJson(string path)
    {
        L.RegisterJson(path);
    }
}
