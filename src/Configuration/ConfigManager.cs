/*
 * Binds each user setting of the plugin to a BepInEx config file and registers that file with a
 * settings menu. Init must run first. It binds each entry with a default, an optional accepted
 * range and tags that carry localization keys and display order. It then wires the four market
 * entries to one shared change event. Static read-only properties expose clamped values that fall
 * back to defaults, so callers get usable numbers even before Init. ModSettingsMenuRegistration
 * registers the same file under the plugin GUID, and registers it again on a refresh request when
 * the locale has changed or the entry is missing.
 */
using BepInEx.Configuration;
using Microsoft.Xna.Framework.Input;
using ModSettingsMenu.Api;
using System;
using System.Collections.Generic;

namespace WayhomeCoins.Configuration;

internal static class ConfigManager
{
    /// <summary>
    /// Each section name is used both as the BepInEx config file section and as the section value
    /// stored in the section tag.
    /// </summary>
    public const string GeneralSection = "General";
    public const string TargetsSection = "Targets";
    public const string MarketSection = "Market";
    public const string RestrictionsSection = "Restrictions";
    public const string CostSection = "Cost";
    public const string ControlsSection = "Controls";

    /// <summary>
    /// Raised after any of the four market entries changes. No other entry raises it, and it
    /// carries no arguments, so handlers must re-read the values they need.
    /// </summary>
    public static event Action MarketSettingsChanged;

    /// <summary>
    /// Each entry stays null until Init runs; the derived properties below guard against that with
    /// null-conditional reads.
    /// </summary>
    public static ConfigEntry<bool> Enabled { get; private set; }
    public static ConfigEntry<float> TeleportCooldownSeconds { get; private set; }

    public static ConfigEntry<bool> HomeTargetEnabled { get; private set; }
    public static ConfigEntry<bool> AltarTargetEnabled { get; private set; }
    public static ConfigEntry<bool> GraveTargetEnabled { get; private set; }
    public static ConfigEntry<bool> TentTargetEnabled { get; private set; }
    public static ConfigEntry<bool> AnyTownAndTentTargetEnabled { get; private set; }
    public static ConfigEntry<bool> PlayerTargetEnabled { get; private set; }

    public static ConfigEntry<bool> AllowTeleportWhileCarrying { get; private set; }
    public static ConfigEntry<bool> AllowTeleportWhileDead { get; private set; }
    public static ConfigEntry<bool> AllowTeleportInCombat { get; private set; }
    public static ConfigEntry<bool> AllowTeleportInDungeon { get; private set; }

    public static ConfigEntry<bool> DistanceCostEnabled { get; private set; }
    public static ConfigEntry<int> DistanceTilesPerExtraCoin { get; private set; }
    public static ConfigEntry<int> DistanceCostMaxCoins { get; private set; }
    public static ConfigEntry<bool> MapShortcutEnabled { get; private set; }
    public static ConfigEntry<bool> MarketSalesEnabled { get; private set; }
    public static ConfigEntry<int> MarketCoinPrice { get; private set; }
    public static ConfigEntry<int> MarketCoinStackSize { get; private set; }
    public static ConfigEntry<int> MarketMerchantLevel { get; private set; }
    public static ConfigEntry<Keys> OpenMenuHotkey { get; private set; }

    /// <summary>
    /// Must run before any entry is read directly. Only the first entry bound in each section
    /// passes a section name, so only that entry carries a LocalizedSectionTag with the section's
    /// display key and order. The other entries carry just an entry tag whose order places them
    /// within the section.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        Enabled = config.Bind(GeneralSection, "Enabled", true, Description(
            "config.enabled.description", "entry.enabled", entryOrder: 1, section: GeneralSection, sectionNameKey: "section.general",
            sectionOrder: 10));
        // Accepts 0 to 120 seconds; CooldownSeconds applies the same limits again.
        TeleportCooldownSeconds = config.Bind(GeneralSection, "TeleportCooldownSeconds", 30f, Description(
            "config.cooldown.description", "entry.cooldown", entryOrder: 2, acceptableValues: new AcceptableValueRange<float>(0f, 120f),
            sliderStep: 1));

        HomeTargetEnabled = config.Bind(TargetsSection, "HomeTargetEnabled", true, Description(
            "config.home_target.description", "entry.home_target", entryOrder: 1, section: TargetsSection, sectionNameKey: "section.targets",
            sectionOrder: 20));
        AltarTargetEnabled = config.Bind(TargetsSection, "AltarTargetEnabled", true, Description(
            "config.altar_target.description", "entry.altar_target", entryOrder: 2));
        GraveTargetEnabled = config.Bind(TargetsSection, "GraveTargetEnabled", true, Description(
            "config.grave_target.description", "entry.grave_target", entryOrder: 3));
        TentTargetEnabled = config.Bind(TargetsSection, "TentTargetEnabled", true, Description(
            "config.tent_target.description", "entry.tent_target", entryOrder: 4));
        PlayerTargetEnabled = config.Bind(TargetsSection, "PlayerTargetEnabled", true, Description(
            "config.player_target.description", "entry.player_target", entryOrder: 5));
        AnyTownAndTentTargetEnabled = config.Bind(TargetsSection, "AnyTownAndTentTargetEnabled", true, Description(
            "config.any_town_tent_target.description", "entry.any_town_tent_target", entryOrder: 6));

        AllowTeleportWhileCarrying = config.Bind(RestrictionsSection, "AllowTeleportWhileCarrying", false, Description(
            "config.allow_carrying.description", "entry.allow_carrying", entryOrder: 1, section: RestrictionsSection,
            sectionNameKey: "section.restrictions", sectionOrder: 30));
        AllowTeleportWhileDead = config.Bind(RestrictionsSection, "AllowTeleportWhileDead", false, Description(
            "config.allow_dead.description", "entry.allow_dead", entryOrder: 2));
        AllowTeleportInCombat = config.Bind(RestrictionsSection, "AllowTeleportInCombat", false, Description(
            "config.allow_combat.description", "entry.allow_combat", entryOrder: 3));
        AllowTeleportInDungeon = config.Bind(RestrictionsSection, "AllowTeleportInDungeon", false, Description(
            "config.allow_dungeon.description", "entry.allow_dungeon", entryOrder: 4));

        DistanceCostEnabled = config.Bind(CostSection, "DistanceCostEnabled", false, Description(
            "config.distance_cost.description", "entry.distance_cost", entryOrder: 1, section: CostSection,
            sectionNameKey: "section.cost", sectionOrder: 40));
        DistanceTilesPerExtraCoin = config.Bind(CostSection, "DistanceTilesPerExtraCoin", 500, Description(
            "config.distance_tiles_per_coin.description", "entry.distance_tiles_per_coin", entryOrder: 2,
            acceptableValues: new AcceptableValueRange<int>(50, 5000), sliderStep: 50));
        DistanceCostMaxCoins = config.Bind(CostSection, "DistanceCostMaxCoins", 5, Description(
            "config.distance_max_cost.description", "entry.distance_max_cost", entryOrder: 3,
            acceptableValues: new AcceptableValueRange<int>(1, 100), sliderStep: 1));

        // Controls is given sectionOrder 60, higher than Market's 50, even though it is bound
        // first here.
        MapShortcutEnabled = config.Bind(ControlsSection, "MapShortcutEnabled", true, Description(
            "config.map_shortcut.description", "entry.map_shortcut", entryOrder: 1, section: ControlsSection, sectionNameKey: "section.controls",
            sectionOrder: 60));

        MarketSalesEnabled = config.Bind(MarketSection, "MarketSalesEnabled", true, Description(
            "config.market_sales.description", "entry.market_sales", entryOrder: 1, section: MarketSection, sectionNameKey: "section.market",
            sectionOrder: 50));
        MarketCoinPrice = config.Bind(MarketSection, "MarketCoinPrice", 200, Description(
            "config.market_price.description", "entry.market_price", entryOrder: 2, acceptableValues: new AcceptableValueRange<int>(1, 1000),
            sliderStep: 1));
        MarketCoinStackSize = config.Bind(MarketSection, "MarketCoinStackSize", 100, Description(
            "config.market_stack.description", "entry.market_stack", entryOrder: 3, acceptableValues: new AcceptableValueRange<int>(1, 100),
            sliderStep: 1));
        MarketMerchantLevel = config.Bind(MarketSection, "MarketMerchantLevel", 1, Description(
            "config.market_level.description", "entry.market_level", entryOrder: 4, acceptableValues: new AcceptableValueRange<int>(1, 7),
            sliderStep: 1));
        // Belongs to Controls but passes no section, so it carries only an entry tag, with keybind
        // set to true. The Controls section tag is the one on MapShortcutEnabled.
        OpenMenuHotkey = config.Bind(ControlsSection, "OpenMenuHotkey", Keys.O, Description(
            "config.open_menu_hotkey.description", "entry.open_menu_hotkey", entryOrder: 2, keybind: true));

        // All four market entries feed one event, so a listener gets the same notification for the
        // enable switch, the price, the stack size or the level.
        MarketSalesEnabled.SettingChanged += (_, _) => RaiseMarketSettingsChanged();
        MarketCoinPrice.SettingChanged += (_, _) => RaiseMarketSettingsChanged();
        MarketCoinStackSize.SettingChanged += (_, _) => RaiseMarketSettingsChanged();
        MarketMerchantLevel.SettingChanged += (_, _) => RaiseMarketSettingsChanged();
    }

    /// <summary>
    /// False while Init has not run, so the plugin counts as disabled until its config is bound.
    /// </summary>
    public static bool Active => Enabled?.Value ?? false;

    /// <summary>
    /// Clamped to 0–120 here as well as by the entry's range. A value of 150 reads as 120, and a
    /// null entry reads as the 30 s default.
    /// </summary>
    public static float CooldownSeconds => Math.Clamp(TeleportCooldownSeconds?.Value ?? 30f, 0f, 120f);

    /// <summary>
    /// Clamping to 1–1000 before the cast to ulong keeps the result positive; for example, -5
    /// becomes 1, then 1UL.
    /// </summary>
    public static ulong MarketPrice => (ulong)Math.Clamp(MarketCoinPrice?.Value ?? 200, 1, 1000);
    /// <summary>
    /// Each of these falls back to its bound default when the entry is null, then clamps to the
    /// same limits given to its AcceptableValueRange. For example, a merchant level of 9 reads as
    /// 7.
    /// </summary>
    public static int MarketStackSize => Math.Clamp(MarketCoinStackSize?.Value ?? 100, 1, 100);
    public static int MerchantLevel => Math.Clamp(MarketMerchantLevel?.Value ?? 1, 1, 7);
    public static int TilesPerExtraCoin => Math.Clamp(DistanceTilesPerExtraCoin?.Value ?? 500, 50, 5000);
    public static int MaxDistanceCostCoins => Math.Clamp(DistanceCostMaxCoins?.Value ?? 5, 1, 100);

    /// <summary>
    /// Builds the ConfigDescription for one entry. The description string is resolved once, in the
    /// locale that is current at bind time. The tags hold keys and resolve their text on each read.
    /// </summary>
    private static ConfigDescription Description(
        string descriptionKey,
        string entryNameKey,
        int entryOrder,
        string section = null,
        string sectionNameKey = null,
        int? sectionOrder = null,
        AcceptableValueBase acceptableValues = null,
        double? sliderStep = null,
        bool keybind = false)
    {
        var tags = new List<object>();
        // A null or blank section skips the section tag; Init passes a section only for the first
        // entry of each section.
        if (!string.IsNullOrWhiteSpace(section))
            tags.Add(new LocalizedSectionTag(section, sectionNameKey, sectionOrder));
        tags.Add(new LocalizedEntryTag(entryNameKey, descriptionKey, entryOrder, sliderStep, keybind));
        return new ConfigDescription(Text(descriptionKey), acceptableValues, tags.ToArray());
    }

    private static string Text(string key)
        => I18n.L.Text(key);

    /// <summary>
    /// Uses a null-conditional invoke, so a change made while nothing is subscribed is dropped.
    /// </summary>
    private static void RaiseMarketSettingsChanged()
        => MarketSettingsChanged?.Invoke();

    /// <summary>
    /// Section metadata stored as a config tag. DisplayName is looked up through I18n on every
    /// access, so it follows the current locale.
    /// </summary>
    private sealed class LocalizedSectionTag
    {
        private readonly string _displayNameKey;

        public LocalizedSectionTag(string section, string displayNameKey, int? order)
        {
            Section = section;
            _displayNameKey = displayNameKey;
            Order = order;
        }

        public string Section { get; }
        public string DisplayName => ConfigManager.Text(_displayNameKey);
        public int? Order { get; }
    }

    /// <summary>
    /// Entry metadata stored as a config tag. Display name and description are looked up from their
    /// keys on each read, while the order, slider step and keybind flag are kept as given.
    /// </summary>
    private sealed class LocalizedEntryTag
    {
        private readonly string _displayNameKey;
        private readonly string _descriptionKey;

        public LocalizedEntryTag(string displayNameKey, string descriptionKey, int? order, double? sliderStep, bool keybind)
        {
            _displayNameKey = displayNameKey;
            _descriptionKey = descriptionKey;
            Order = order;
            SliderStep = sliderStep;
            Keybind = keybind;
        }

        public string DisplayName => ConfigManager.Text(_displayNameKey);
        public string Description => ConfigManager.Text(_descriptionKey);
        public int? Order { get; }
        public double? SliderStep { get; }
        public bool? Keybind { get; }
    }
}

/// <summary>
/// Registers the config file with ModSettingsRegistry and keeps that registration current. Register
/// may be called more than once; the static flag subscribes the refresh handler only once.
/// </summary>
internal static class ModSettingsMenuRegistration
{
    /// <summary>
    /// Holds the last registered config, which Refresh uses; null until Register runs.
    /// </summary>
    private static ConfigFile _config;
    /// <summary>
    /// Holds the locale in which the registration's localized strings were built.
    /// </summary>
    private static string _locale;
    private static bool _subscribed;

    public static void Register(ConfigFile config)
    {
        _config = config;
        if (!_subscribed)
        {
            ModSettingsRegistry.RefreshRequested += Refresh;
            _subscribed = true;
        }

        RegisterCurrent(config);
    }

    /// <summary>
    /// Does nothing before Register has run. It skips registering again when the locale is
    /// unchanged and the registry still holds this GUID. Otherwise it registers the mod again so
    /// the name and description use the current locale.
    /// </summary>
    private static void Refresh()
    {
        if (_config == null)
            return;

        var locale = I18n.L.CurrentLocale;
        if (_locale == locale
            && ModSettingsRegistry.TryGet(PluginInfo.PLUGIN_GUID, out _))
        {
            return;
        }

        RegisterCurrent(_config);
    }

    /// <summary>
    /// The mod name and description are localized at call time, which is why a locale change needs
    /// a new registration.
    /// </summary>
    private static void RegisterCurrent(ConfigFile config)
    {
        ModSettingsRegistry.Register(
            PluginInfo.PLUGIN_GUID,
            Text("mod.name"),
            config,
            new ModSettingsModOptions
            {
                Icon = "cog",
                Version = PluginInfo.PLUGIN_VERSION,
                Author = PluginInfo.PLUGIN_AUTHOR,
                Description = Text("mod.description"),
                NexusModsId = PluginInfo.NEXUS_MODS_ID,
                ThunderstoreTeam = PluginInfo.THUNDERSTORE_TEAM,
                ThunderstoreModName = PluginInfo.THUNDERSTORE_MOD_NAME,
                UpdateManifestUrl = PluginInfo.UPDATE_MANIFEST_URL,
                Order = -70,
            });
        // Recorded after the call, so Refresh compares against the locale that was actually used.
        _locale = I18n.L.CurrentLocale;
    }

    private static string Text(string key)
        => I18n.L.Text(key);
}
