/*
 * Plugin entry point. Load stores the instance and logger, registers translations, sets up config
 * and the settings menu, and subscribes this assembly's network handlers. It then applies every
 * Harmony patch in the assembly and registers the market coin and shop. When market settings
 * change, both are registered again. An exception at any step is logged, and the steps after it do
 * not run.
 */
using BepInEx;
using BepInEx.NET.Common;
using BepInEx.Logging;
using CandideServer.Server;
using HarmonyLib;
using RomesteadContentFramework;
using System.IO;
using System.Reflection;
using WayhomeCoins.Configuration;
using WayhomeCoins.Patches;

namespace WayhomeCoins;

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
[BepInDependency("IxtaVex.Romestead.ModSettingsMenu", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("IxtaVex.Romestead.LocalizationAPI", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("IxtaVex.Romestead.RomesteadContentFramework", BepInDependency.DependencyFlags.HardDependency)]
public sealed class WayhomeCoins : BasePlugin
{
    private Harmony? _harmony;

    public static WayhomeCoins? Instance { get; private set; }
    internal static ManualLogSource? Logger { get; private set; }

    public override void Load()
    {
        Instance = this;
        Logger = Log;

        try
        {
            Logger.LogInfo("=============================================");
            Logger.LogInfo("WayhomeCoins initializing...");
            Logger.LogInfo("Author: Sample Maker(https://maker.example/)");

            // Localization.json is read from the folder that holds this plugin's assembly.
            I18n.RegisterJson(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "Localization.json"));

            ConfigManager.Init(Config);
            ModSettingsMenuRegistration.Register(Config);
            // Registers the network event handlers declared in this assembly with the server's
            // event bus.
            BaseServer.Instance.NetworkEventBusManager.Subscribe(Assembly.GetExecutingAssembly(), null);
            ConfigManager.MarketSettingsChanged += OnMarketSettingsChanged;

            _harmony = new Harmony(PluginInfo.PLUGIN_GUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Both are registered here as well as from their patches, so the coin and shop exist
            // without waiting for those hooks to fire again.
            ItemDataBasePatch.RegisterMarketCoin();
            ShopDataBasePatch.EnsureMarketShopRegistered();

            Logger.LogInfo("WayhomeCoins initialized.");
            Logger.LogInfo("=============================================");
        }
        catch (System.Exception ex)
        {
            // A failure here stops the remaining steps, so an early error can leave the patches
            // unapplied.
            Logger.LogError($"WayhomeCoins initialization error: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Registers the coin again with current config values, then rebuilds or removes the shop to
    /// match the sales toggle and merchant level.
    /// </summary>
    private static void OnMarketSettingsChanged()
    {
        ItemDataBasePatch.RegisterMarketCoin();
        ShopDataBasePatch.RefreshMarketShop();
    }
}
