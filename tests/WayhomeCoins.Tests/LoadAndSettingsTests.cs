/*
 * Checks what loading the plug-in sets up and how its settings and texts react to change. The load
 * happens once, in the PluginTest static constructor, so these tests read its captured log, the
 * config file written before the load, and the item, shop and settings-menu registrations it left
 * behind. Other tests change config entries with Set and the language with SwitchLanguage; both
 * queue undo actions that run when the test is disposed, so the next test starts from the loaded
 * state again. The patched ItemDataBase.AddItems and ShopDataBase.AddData are called directly to
 * see what the plug-in adds to the game's data.
 */
using HarmonyLib;
using ModSettingsMenu.Api;
using Shared.Data;
using Shared.Models.Items;
using Shared.Models.Shops;
using Shared.Text;
using WayhomeCoins.Configuration;
using Xunit;

namespace WayhomeCoins.Tests;

public sealed class LoadAndSettingsTests : PluginTest
{
    /// <summary>
    /// Must equal the id under which the plug-in registers its market shop, since the tests look it
    /// up by this key.
    /// </summary>
    private const string MarketShop = "wayhomecoins:market_wayhome_shop";

    [Fact]
    public void Load_RegistersCoinShopHandlersAndPatches()
    {
        // LoadLog holds everything written to the console during the load.
        Assert.Contains("WayhomeCoins initialized.", LoadLog);
        Assert.DoesNotContain("initialization error", LoadLog);
        Assert.Equal(1, ItemDataBase.DataMap[Market].Tier);
        Assert.Equal([Market], ShopDataBase.ShopDataMap[MarketShop].ItemIds);
        Assert.True(Harmony.HasAnyPatches(PluginInfo.PLUGIN_GUID));
        // A non-null answer means the server-side handler for the targets request was registered
        // during the load.
        Assert.NotNull(RequestTargets());
    }

    [Fact]
    public void ConfigFile_ValueInFileIsUsed_AndEveryEntryIsWrittenBack()
    {
        // 321 comes from the config file the static constructor writes before loading, so this
        // checks that the file value wins over the default.
        Assert.Equal(321, ConfigManager.MarketCoinPrice.Value);
        Assert.Equal(321UL, ItemDataBase.DataMap[Market].Tradable!.Price);
        Set(ConfigManager.TeleportCooldownSeconds, 12f);

        // Only MarketCoinPrice was in the file, so the other Market entries and the hotkey must
        // have been written back with their defaults, and the changed cooldown shows that a change
        // is saved as well.
        var file = File.ReadAllText(ConfigPath);
        Assert.Contains("[Market]\nMarketSalesEnabled = True\nMarketCoinPrice = 321\n", file);
        Assert.Contains("TeleportCooldownSeconds = 12\n", file);
        Assert.Contains("OpenMenuHotkey = O\n", file);
    }

    [Fact]
    public void MarketEntryChange_RaisesMarketSettingsChangedOncePerChange()
    {
        var raised = 0;
        // The handler is a named local function, so the same delegate can be removed in the
        // finally block.
        void Count() => raised++;
        ConfigManager.MarketSettingsChanged += Count;
        try
        {
            // The first call changes the value and raises once; setting the same 20 again and
            // changing the cooldown, which is no Market entry, must not raise. Expected total: 1.
            Set(ConfigManager.MarketCoinStackSize, 20);
            ConfigManager.MarketCoinStackSize.Value = 20;
            Set(ConfigManager.TeleportCooldownSeconds, 5f);
        }
        finally
        {
            // Unsubscribing before Dispose means the undo of these Set calls is not counted.
            ConfigManager.MarketSettingsChanged -= Count;
        }

        Assert.Equal(1, raised);
    }

    [Fact]
    public void MarketSettingsChange_ReRegistersCoinAndRebuildsOrRemovesShop()
    {
        Set(ConfigManager.MarketCoinPrice, 450);
        Set(ConfigManager.MarketCoinStackSize, 20);
        Set(ConfigManager.MarketMerchantLevel, 3);
        // Each Market entry change re-registers the coin and rebuilds the shop, so the new values
        // show up at once.
        Assert.Equal(450UL, ItemDataBase.DataMap[Market].Tradable!.Price);
        Assert.Equal(20, ItemDataBase.DataMap[Market].MaxStackSize);
        Assert.Equal(3, ShopDataBase.ShopDataMap[MarketShop].MerchantLevel);

        Set(ConfigManager.MarketSalesEnabled, false);
        Assert.False(ShopDataBase.ShopDataMap.ContainsKey(MarketShop));
        // Set directly, not through Set, because the undo queued at 507 already restores the
        // original value.
        ConfigManager.MarketSalesEnabled.Value = true;
        Assert.True(ShopDataBase.ShopDataMap.ContainsKey(MarketShop));
    }

    [Fact]
    public void ShopDataAdded_KeepsMarketShopBesideTheGamesShops()
    {
        // With only the game's shop passed in, the patched AddData must still add the market shop,
        // and it must come after the game's own shops.
        ShopDataBase.ShopDataMap.Clear();
        ShopDataBase.AddData([new Shop { Id = "shop:general" }]);

        Assert.Equal(["shop:general", MarketShop], ShopDataBase.ShopDataMap.Keys);
    }

    [Fact]
    public void ItemDataAdded_TravelersCoinTakesConfiguredCooldown()
    {
        Set(ConfigManager.TeleportCooldownSeconds, 45f);
        var travelersCoin = new ItemData { Id = Travelers, Usable = new UsableItem { Cooldown = 600f } };
        var otherItem = new ItemData { Id = "consumable:bread", Usable = new UsableItem { Cooldown = 600f } };

        ItemDataBase.AddItems([travelersCoin, otherItem]);

        // The patch changes the ItemData instance passed in, so the cooldown is read back from the
        // same object; only the traveler's coin takes the configured 45.
        Assert.Equal(45f, travelersCoin.Usable.Cooldown);
        Assert.Equal(600f, otherItem.Usable.Cooldown);
    }

    [Fact]
    public void Settings_RegisteredWithMenuUnderGuid_WithLocalizedTextAndEntryTags()
    {
        Assert.True(ModSettingsRegistry.TryGet(PluginInfo.PLUGIN_GUID, out var registration));
        Assert.Equal(Text("mod.name"), registration!.Name);
        Assert.Equal(Text("mod.description"), registration.Options.Description);
        // The menu holds the plug-in's own ConfigFile, not a copy.
        Assert.Same(Plugin.Config, registration.Config);

        // tags[0] carries the section's display name and tags[1] the entry's; the values are read
        // by property name through Read.
        var tags = ConfigManager.HomeTargetEnabled.Description!.Tags;
        Assert.Equal(Text("section.targets"), Read(tags[0], "DisplayName"));
        Assert.Equal(Text("entry.home_target"), Read(tags[1], "DisplayName"));
        Assert.Equal(true, Read(ConfigManager.OpenMenuHotkey.Description!.Tags.Single(), "Keybind"));
    }

    [Fact]
    public void MenuRefresh_ReRegistersOnlyAfterLocaleChangeOrWhenTheMenuLostIt()
    {
        // Without a locale change, a refresh keeps the same registration object, which Assert.Same
        // checks.
        ModSettingsRegistry.TryGet(PluginInfo.PLUGIN_GUID, out var registered);
        ModSettingsRegistry.RequestRefresh();
        ModSettingsRegistry.TryGet(PluginInfo.PLUGIN_GUID, out var afterRefresh);
        Assert.Same(registered, afterRefresh);

        // After the menu loses the registration, a refresh must register it again.
        ModSettingsRegistry.Unregister(PluginInfo.PLUGIN_GUID);
        ModSettingsRegistry.RequestRefresh();
        Assert.True(ModSettingsRegistry.TryGet(PluginInfo.PLUGIN_GUID, out _));

        // After a locale switch, a refresh re-registers with the German name from the JSON file.
        RegisterGerman();
        SwitchLanguage("de");
        ModSettingsRegistry.RequestRefresh();
        ModSettingsRegistry.TryGet(PluginInfo.PLUGIN_GUID, out var german);
        Assert.Equal("Heimweg-Münzen", german!.Name);
    }

    [Fact]
    public void LanguageSwitch_ReRegistersCoinTextInNewLanguage_FallingBackToEnglishThenKey()
    {
        // Read before German is registered, so this is the English text.
        var english = Text(I18n.MarketCoinDescriptionKey);
        RegisterGerman();

        SwitchLanguage("de");

        Assert.Equal("de", L.CurrentLocale);
        Assert.Equal("Heimwegmünze", LocalizationManager.Texts[I18n.MarketCoinNameKey]);
        // The German JSON has no description, so the English one is used; an unknown key gives the
        // key itself.
        Assert.Equal(english, LocalizationManager.Texts[I18n.MarketCoinDescriptionKey]);
        Assert.Equal("no.such.key", L.Text("no.such.key"));
    }

    /// <summary>
    /// The undo sets the previous locale again and refreshes the menu, so later tests see the
    /// English registration.
    /// </summary>
    private void SwitchLanguage(string locale)
    {
        var previous = LocalizationManager.CurrentLocale;
        Restore(() =>
        {
            LocalizationManager.SetLocalization(previous);
            ModSettingsRegistry.RequestRefresh();
        });
        LocalizationManager.SetLocalization(locale);
    }

    private static void RegisterGerman()
    {
        var path = Path.Combine(Path.GetTempPath(), "WayhomeCoins.Tests.de.json");
        File.WriteAllText(path, """{ "de": { "mod.name": "Heimweg-Münzen", "wayhomecoins:market_wayhome_coin*item:name": "Heimwegmünze" } }""");
        L.RegisterJson(path);
    }

    /// <summary>
    /// Reads a property by name through reflection; a property that does not exist ends in a null
    /// reference and fails the test.
    /// </summary>
    private static object? Read(object tag, string property) => tag.GetType().GetProperty(property)!.GetValue(tag);
}
