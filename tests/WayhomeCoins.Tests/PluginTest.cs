/*
 * Base fixture for all plug-in tests. The static constructor writes a config file with one Market
 * entry into a fresh temp folder, creates the engine and the desktop, and loads the plug-in while
 * capturing its console output into LoadLog. Each instance then clears the static server, client,
 * UI, chat and sound state, registers the overworld, joins Ada, connects her peer and runs one
 * update. Helpers build buildings, towns and altars on both the server and the client side, and
 * drive the hotkey and the network. Set and Restore queue undo actions, which Dispose runs in
 * reverse order.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.NET.Common;
using Candide;
using Candide.CandideUI;
using Candide.CandideUI.Components;
using Candide.CandideUI.Components.Buttons;
using Candide.CandideUI.Windows;
using Candide.GameModels;
using Candide.GameModels.Models.Constructions;
using Candide.Input.InputProviders.Native;
using Candide.Multiplayer.Chat;
using Candide.Multiplayer.Network;
using Candide.Sound;
using CandideServer;
using CandideServer.Entities;
using CandideServer.MessageModels;
using CandideServer.Models.Player;
using CandideServer.Models.Town;
using CandideServer.Models.Worlds;
using CandideServer.ServerServices;
using CandideServer.SimulationModels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RomesteadLocalizationAPI.Api;
using Shared.Data;
using Shared.Models.Construction;
using Shared.Models.Items;
using WayhomeCoins.Features;
using WayhomeCoins.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WayhomeCoins.Tests;

/// <summary>
/// Loads the plug-in once per run through the loader, then gives each test a fresh world with one
/// connected player, Ada, holding three traveler's coins in the overworld.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const string Travelers = WayhomeServer.TravelersCoinId;
    protected const string Market = WayhomeServer.MarketCoinId;

    protected static readonly string ConfigPath;
    protected static readonly string LoadLog;
    protected static readonly BasePlugin Plugin;
    /// <summary>
    /// Localizer for the plug-in's GUID; Text reads all expected strings through it.
    /// </summary>
    protected static readonly RomesteadLocalizer L = RomesteadLocalization.For(PluginInfo.PLUGIN_GUID);

    /// <summary>
    /// Static, so peer ids stay unique across all tests of a run.
    /// </summary>
    private static int _nextPeerId = 1;
    /// <summary>
    /// Undo actions for this test, run by Dispose.
    /// </summary>
    private readonly List<Action> _restore = new();

    protected readonly WorldModel Overworld = new() { Type = WorldModel.WorldType.Overworld };
    protected readonly ServerJoinedPlayerModel Player;

    static PluginTest()
    {
        // A new folder per run, so no config file left by an earlier run is read.
        var configFolder = Path.Combine(Path.GetTempPath(), "WayhomeCoins.Tests", Guid.NewGuid().ToString("N"));
        ConfigPath = Path.Combine(configFolder, PluginInfo.PLUGIN_GUID + ".cfg");
        Directory.CreateDirectory(configFolder);
        // Only MarketCoinPrice is given; the other entries start from their defaults.
        File.WriteAllText(ConfigPath, "[Market]\nMarketCoinPrice = 321\n");
        Globals.Game = new CandideEngine();
        UiInput.CandideUiSystem.Desktop = new CandideDesktop();

        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // Single throws unless exactly one plug-in loads from the assembly, which fails the type
        // initializer and with it every test.
        Plugin = PluginLoader.LoadPlugins(typeof(global::WayhomeCoins.WayhomeCoins).Assembly, configFolder).Single();
        Console.SetOut(console);
        LoadLog = log.ToString();
    }

    protected PluginTest()
    {
        ServerGameState.Towns.Clear();
        ServerGameState.Buildings.Clear();
        ServerGameState.Worlds.Clear();
        ServerGameState.Entities.Clear();
        ServerGameState.PlayerCharacters.Clear();
        ServerGameState.Inventories.Clear();
        ServerGameState.WorldFlags.Clear();
        PlayerServerService.JoinedPlayers.Clear();
        GameState.Towns.Clear();
        GameState.Buildings.Clear();
        GameState.WorldFlags.Clear();
        ConstructionDataBase.DataMap.Clear();
        // Iterates a copy, so the loop still works if Close removes the window from the desktop
        // list.
        foreach (var window in Windows.ToList())
            window.Close();
        ChatLogManager.LocalMessages.Clear();
        SoundPlayer.PlayedEvents.Clear();

        // Registered before Ada joins, so the world her character is placed in exists.
        ServerGameState.Worlds[Overworld.Id] = Overworld;
        Player = AddPlayer("Ada", new Vector3(4000f, 2400f, 0f), Coin(Travelers, 3));
        // Ada's peer is the connection used unless a test connects another peer.
        NetworkManager.Connect(Player.Peer);
        // One engine update, as every frame runs one: the client's handlers subscribe on it.
        Globals.Game!.Update(new GameTime());
    }

    /// <summary>
    /// Reverse order restores the oldest value last. Example: Set(x, 20) on x = 5, then Set(x, 30),
    /// queues undos "x = 5" and "x = 20"; running "x = 20" first and then "x = 5" leaves x at 5.
    /// </summary>
    public void Dispose()
    {
        for (var i = _restore.Count - 1; i >= 0; i--)
            _restore[i]();
    }

    protected static List<CandideWindow> Windows => UiInput.CandideUiSystem.Desktop!.Windows;
    protected static List<string> Chat => ChatLogManager.LocalMessages.Select(message => message.Text).ToList();
    /// <summary>
    /// The server-side inventory that the id in the character's inventory model points to.
    /// </summary>
    protected SharedInventoryModel Inventory => ServerGameState.Inventories[Player.CharacterModel.Character.CharacterInventoryModel.InventoryId];
    protected PlayerCharacterModel Character => Player.CharacterModel.Character;

    /// <summary>
    /// Sets a setting for this test only.
    /// </summary>
    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        // The previous value is captured before the change, so the undo restores the value this
        // test started with.
        var previous = entry.Value;
        Restore(() => entry.Value = previous);
        entry.Value = value;
    }

    protected void Restore(Action undo) => _restore.Add(undo);

    /// <summary>
    /// Builds a stack of any item id, not only coins; ClientTests also uses it for bread.
    /// </summary>
    protected static ItemInstanceModel Coin(string id, int count) => new() { BaseDataId = id, StackCount = count };

    protected ServerJoinedPlayerModel AddPlayer(string name, Vector3 position, params ItemInstanceModel[] items)
    {
        var inventory = new SharedInventoryModel();
        inventory.Slots.AddRange(items);
        // Each player gets the next peer id.
        var player = new ServerJoinedPlayerModel { Peer = new NetworkPeer(_nextPeerId++), EntityModel = new ServerEntityModel() };
        var character = player.CharacterModel.Character;
        character.EntityId = player.EntityModel.Id;
        character.Name = name;
        character.WorldId = Overworld.Id;
        character.Position = position;
        PlayerServerService.Join(player, inventory);
        return player;
    }

    /// <summary>
    /// A building on the overworld, at tile bounds, with its own interior world; with an upgrade
    /// level it gets a construction of that level. The client sees it too.
    /// </summary>
    protected BuildingSimulationModel AddBuilding(string typeId, Rectangle tileBounds, int? upgradeLevel = null)
    {
        var building = new BuildingSimulationModel();
        // Each building gets its own interior world under the overworld; its id is stored as the
        // building's ExteriorWorldId, so removing that world makes the building an unavailable
        // target.
        var interior = new WorldModel
        {
            Type = WorldModel.WorldType.Town, Interior = WorldModel.InteriorType.Interior,
            ParentWorldId = Overworld.Id, BuildingId = building.InstanceModel.Id
        };
        ServerGameState.Worlds[interior.Id] = interior;
        building.InstanceModel.BuildingTypeId = typeId;
        building.InstanceModel.ExteriorWorldId = interior.Id;
        building.InstanceModel.TileBounds = tileBounds;
        // Without a level, ConstructionId stays empty. With one, ("altar", 1) gives ConstructionId
        // "altar_1" and a ConstructionData with UpgradeLevel 1.
        if (upgradeLevel is { } level)
        {
            building.InstanceModel.ConstructionId = $"{typeId}_{level}";
            ConstructionDataBase.DataMap[building.InstanceModel.ConstructionId] = new ConstructionData { UpgradeLevel = level };
        }

        ServerGameState.Buildings[building.InstanceModel.Id] = building;
        // The client's Building shares the server's InstanceModel object, so both sides see the
        // same bounds and ids.
        GameState.Buildings[building.InstanceModel.Id] = new Building { Model = building.InstanceModel };
        return building;
    }

    protected ServerTownModel AddTown(string name, Rectangle coreTileBounds)
    {
        var core = AddBuilding("town_core", coreTileBounds);
        var town = new ServerTownModel { Model = new TownModel { Name = name, TownCoreId = core.InstanceModel.Id } };
        // The core is also listed among the town's buildings, and its TownId points back to the
        // town.
        town.Model.BuildingIds.Add(core.InstanceModel.Id);
        core.InstanceModel.TownId = town.Model.Id;
        ServerGameState.Towns[town.Model.Id] = town;
        GameState.Towns[town.Model.Id] = new Town { Model = town.Model };
        return town;
    }

    /// <summary>
    /// An upgraded altar in the town, with altar teleport unlocked.
    /// </summary>
    protected BuildingSimulationModel AddAltar(ServerTownModel town, Rectangle tileBounds, int upgradeLevel = 1)
    {
        var altar = AddBuilding("altar", tileBounds, upgradeLevel);
        town.Model.BuildingIds.Add(altar.InstanceModel.Id);
        // The flag is set on both server and client; both flag sets are hash sets, so a second
        // altar adds nothing new.
        ServerGameState.WorldFlags.Add("worship_flag:altar_teleport");
        GameState.WorldFlags.Add("worship_flag:altar_teleport");
        return altar;
    }

    protected ServerEntityModel AddEntity(Guid baseId, Vector3 position, Dictionary<string, string>? parameters = null)
    {
        // A server entity placed in the overworld, with an optional parameter map.
        var entity = new ServerEntityModel { BaseId = baseId, WorldId = Overworld.Id, Position = position, Parameters = parameters };
        ServerGameState.Entities[entity.Id] = entity;
        return entity;
    }

    protected static WayhomeTargetsResponse? RequestTargets()
    {
        WayhomeTargetsResponse? answer = null;
        // answer only becomes non-null if the callback runs before Get returns, so null means no
        // answer arrived within this call; the error callback is ignored.
        NetworkManager.Get<WayhomeTargetsResponse>(WayhomeEventKeys.GetTargets, new WayhomeTargetsRequest(), response => answer = response, 3f, _ => { }, true);
        return answer;
    }

    /// <summary>
    /// Sends a teleport request as the client does and returns the answer shown in the chat.
    /// </summary>
    protected static string Teleport(WayhomeTargetKind kind, Guid targetId)
    {
        NetworkManager.SendMessage(WayhomeEventKeys.Teleport, new WayhomeTeleportRequest { Kind = kind, TargetId = targetId }, 2, true);
        // Returns the newest chat line; if the chat is empty, Last throws.
        return Chat.Last();
    }

    protected static string Text(string key)
    {
        var text = L.Text(key);
        // L.Text falls back to the key itself, so this makes a missing English text fail the test
        // instead of comparing a key with a key.
        Assert.NotEqual(key, text);
        return text;
    }

    protected static void PressHotkey()
    {
        // O is the hotkey the config file holds; the update then reads the key press.
        NativeInput.Press(Keys.O);
        Globals.Game!.Update(new GameTime());
    }

    protected static List<string> Labels(CandideWindow window)
        => window.Content.Descendants().OfType<CandideTextLabel>().Select(label => label.Text).ToList();

    protected static List<CandideGridIconLabelButton> Buttons(CandideWindow window)
        => window.Content.Descendants().OfType<CandideGridIconLabelButton>().ToList();

    /// <summary>
    /// Clicks the button labeled "Yes" in the newest window; Single throws if there is none or more
    /// than one.
    /// </summary>
    protected static void Confirm() => Buttons(Windows.Last()).Single(button => button.Text == "Yes").Click();
}
