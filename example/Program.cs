// The host's part: lays out a BepInEx folder, loads the plug-in into the game stand-in, fills a
// small world and plays one trip through the wayhome menu.
using BepInEx;
using Candide;
using Candide.CandideUI;
using Candide.CandideUI.Components;
using Candide.CandideUI.Components.Buttons;
using Candide.Multiplayer.Chat;
using Candide.Multiplayer.Network;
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
using Shared.Models.Construction;
using Shared.Models.Items;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

// Starts from an empty folder on each run, because ConfigFile reads any existing .cfg at this
// path, and values stored by an earlier run would take the place of the plug-in's defaults.
var bepInEx = Path.Combine(Path.GetTempPath(), "WayhomeCoinsExample", "BepInEx");
if (Directory.Exists(bepInEx))
    Directory.Delete(bepInEx, true);
// File.Copy throws if WayhomeCoins.dll or Localization.json is not in the host's output folder, or
// if the target already exists.
var pluginFolder = Directory.CreateDirectory(Path.Combine(bepInEx, "plugins", "WayhomeCoins")).FullName;
foreach (var file in new[] { "WayhomeCoins.dll", "Localization.json" })
    File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(pluginFolder, file));

// Connect later reads Globals.Game's event bus, and the menu windows are read back from this
// desktop, so both must exist before anything is pressed.
Globals.Game = new CandideEngine();
UiInput.CandideUiSystem.Desktop = new CandideDesktop();
var configFolder = Path.Combine(bepInEx, "config");
// LoadPlugins creates the plug-in, gives it <configFolder>/<GUID>.cfg and calls Load. Every Bind
// saves its file and creates the folder, so GetFiles below throws if Load binds nothing.
PluginLoader.LoadPlugins(Assembly.LoadFrom(Path.Combine(pluginFolder, "WayhomeCoins.dll")), configFolder);
foreach (var configFile in Directory.GetFiles(configFolder))
    Console.WriteLine($"\n{configFile}:\n{File.ReadAllText(configFile)}");

// A town whose core stands at tiles (10, 10) to (14, 14) of the overworld.
var overworld = new WorldModel { Type = WorldModel.WorldType.Overworld };
// The building's instance model id ties everything together: it is the town world's BuildingId,
// the town's TownCoreId and an entry in its BuildingIds.
var core = new BuildingSimulationModel();
var townWorld = new WorldModel
{
    Type = WorldModel.WorldType.Town, Interior = WorldModel.InteriorType.Interior,
    ParentWorldId = overworld.Id, BuildingId = core.InstanceModel.Id
};
var town = new ServerTownModel { Model = new TownModel { Name = "Oakford", TownCoreId = core.InstanceModel.Id } };
core.InstanceModel.BuildingTypeId = "town_core";
core.InstanceModel.ExteriorWorldId = townWorld.Id;
// Rectangle takes x, y, width and height. TileBoundsHelper gives a centre of ((10 + 4 / 2) * 16,
// (10 + 4 / 2) * 16) = (192, 192) pixels for these bounds.
core.InstanceModel.TileBounds = new Rectangle(10, 10, 4, 4);
core.InstanceModel.TownId = town.Model.Id;
town.Model.BuildingIds.Add(core.InstanceModel.Id);
// Join puts each character in the first world this dictionary yields, so the overworld is stored
// before the town world.
ServerGameState.Worlds[overworld.Id] = overworld;
ServerGameState.Worlds[townWorld.Id] = townWorld;
ServerGameState.Buildings[core.InstanceModel.Id] = core;
ServerGameState.Towns[town.Model.Id] = town;

// Ada starts with 3 coins on peer 1. Bram, on peer 2, starts with an empty inventory because his
// count is 0.
var ada = Join("Ada", 1, new Vector3(4000f, 2400f, 0f), 3);
Join("Bram", 2, new Vector3(640f, 320f, 0f), 0);
// Only Ada's peer is connected, so every request the client sends goes out as Ada.
NetworkManager.Connect(ada.Peer);
var adaCharacter = ada.CharacterModel.Character;
var adaInventory = ServerGameState.Inventories[adaCharacter.CharacterInventoryModel.InventoryId];
Console.WriteLine($"Ada is in the overworld at {adaCharacter.Position} with {adaInventory.GetItemCount("consumable:travelers_coin")} traveler's coins.");

// Press only queues the key. It reads as pressed during the next engine update, which is why
// Update follows.
Candide.Input.InputProviders.Native.NativeInput.Press(Keys.O);
Globals.Game.Update(new GameTime());
// Single throws unless exactly one window is open.
var menu = UiInput.CandideUiSystem.Desktop.Windows.Single();
Console.WriteLine("\nMenu after pressing O:");
foreach (var widget in menu.Content.Descendants())
{
    if (widget is CandideTextLabel label)
        Console.WriteLine($"  {label.Text}");
    else if (widget is CandideGridIconLabelButton button)
        Console.WriteLine($"  [{button.Text}]{(button.Enabled ? "" : " (disabled)")}");
}

// Click does nothing if the button is disabled. In that case no confirmation opens, and Last below
// returns the menu instead.
menu.Content.Descendants().OfType<CandideGridIconLabelButton>().First().Click();
var confirmation = UiInput.CandideUiSystem.Desktop.Windows.Last();
Console.WriteLine($"\nConfirmation: {confirmation.Content.Descendants().OfType<CandideTextLabel>().First().Text}");
// The "Yes" button closes the modal before it runs the confirm action.
confirmation.Content.Descendants().OfType<CandideGridIconLabelButton>().First(button => button.Text == "Yes").Click();

Console.WriteLine("\nChat:");
// SendLocalChatMessage only appends to this list, so it holds every local message sent during the
// run.
foreach (var message in ChatLogManager.LocalMessages)
    Console.WriteLine($"  {message.Text}");
Console.WriteLine($"Ada is now in {(adaCharacter.WorldId == overworld.Id ? "the overworld" : "another world")} at {adaCharacter.Position} "
    + $"with {adaInventory.GetItemCount("consumable:travelers_coin")} traveler's coins.");

static ServerJoinedPlayerModel Join(string name, int peerId, Vector3 position, int coins)
{
    var inventory = new SharedInventoryModel();
    if (coins > 0)
        inventory.Slots.Add(new ItemInstanceModel { BaseDataId = "consumable:travelers_coin", StackCount = coins });
    var player = new ServerJoinedPlayerModel { Peer = new NetworkPeer(peerId), EntityModel = new ServerEntityModel() };
    var character = player.CharacterModel.Character;
    // The entity and the character share one id, because Join keys PlayerCharacters by the
    // character's EntityId.
    character.EntityId = player.EntityModel.Id;
    character.Name = name;
    // First takes the first key in the dictionary's enumeration. This is the overworld, since it
    // was stored before the town world and nothing was removed.
    character.WorldId = ServerGameState.Worlds.Keys.First();
    character.Position = position;
    // Must come last, because Join keys PlayerCharacters by the EntityId set above and links the
    // inventory's id to the character.
    PlayerServerService.Join(player, inventory);
    return player;
}
