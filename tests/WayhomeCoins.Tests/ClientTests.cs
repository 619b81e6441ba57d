/*
 * Drives the plug-in's client side end to end. Each test adds towns, altars or players to the
 * server state through PluginTest, presses the hotkey or clicks the world map, then reads the
 * desktop's windows, their labels and buttons, the chat log, the played sound events, Ada's
 * position and her coin count. Server and client run in one process, so the single update in
 * PressHotkey is enough for the menu to show the server's answer. Each test starts with Ada
 * holding three traveler's coins, which is where the counts 3 and 2 below come from.
 */
using Candide;
using Candide.CandideUI;
using Candide.CandideUI.WorldOverview;
using Candide.GameModels.Managers;
using Candide.Multiplayer.Network;
using Candide.Sound;
using CandideServer;
using CandideServer.MessageModels;
using Microsoft.Xna.Framework;
using WayhomeCoins.Features;
using Xunit;

namespace WayhomeCoins.Tests;

public sealed class ClientTests : PluginTest
{
    [Fact]
    public void Hotkey_OpensMenuWithTheServersTargetsAndCoinCount()
    {
        AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        // A second player, so the menu lists a player target beside the town.
        AddPlayer("Bram", new Vector3(640f, 320f, 0f));

        PressHotkey();

        var menu = Windows.Single();
        // The coin count of 3 is Ada's stack from the PluginTest constructor, not anything added
        // in this test.
        Assert.Equal([Text("ui.title"), string.Format(Text("ui.coin_count"), 3)], Labels(menu));
        Assert.Equal(["Oakford", string.Format(Text("target.player"), "Bram")], Buttons(menu).Select(button => button.Text));
        Assert.All(Buttons(menu), button => Assert.True(button.Enabled));
    }

    [Fact]
    public void UsingAWayhomeCoin_OpensMenuWithoutUsingItUp()
    {
        // Slot 0 is Ada's three traveler's coins; the bread is a loose instance, there to show
        // that an ordinary item still loses one use (2 to 1) while the coin stays at 3.
        var coin = Inventory.Slots[0]!;
        var bread = Coin("consumable:bread", 2);

        Assert.True(ItemInstanceManager.TryUseItem(coin));
        Assert.True(ItemInstanceManager.TryUseItem(bread));

        Assert.Equal(3, coin.StackCount);
        Assert.Equal(1, bread.StackCount);
        // No town or other player exists here, so the last label of the opened menu is the
        // no-targets text.
        Assert.Equal(Text("ui.no_targets"), Labels(Windows.Single()).Last());
    }

    [Fact]
    public void MenuButtonThenConfirmation_TeleportsAndShowsTheResultInChat()
    {
        AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        PressHotkey();

        Buttons(Windows.Single()).Single().Click();
        // The 1 is the coin cost of the trip, which matches the inventory dropping from 3 to 2
        // after confirming.
        Assert.Equal(string.Format(Text("ui.confirm"), 1, "Oakford"), Labels(Windows.Last()).Single());
        Confirm();

        Assert.Empty(Windows);
        Assert.Equal(["event:/interface/altar/ui_altar_teleport"], SoundPlayer.PlayedEvents);
        Assert.Equal([Text("status.teleport.success")], Chat);
        // The same position is expected in the map test below, where the trip goes to a core with
        // the same tile bounds.
        Assert.Equal(new Vector3(192f, 192f, 0f), Character.Position);
        Assert.Equal(2, Inventory.GetItemCount(Travelers));
    }

    [Theory]
    [InlineData("text field")]
    [InlineData("terminal")]
    [InlineData("disconnected")]
    [InlineData("menu open")]
    public void Hotkey_OpensNoMenuWhileTextHasFocusTheTerminalIsActiveDisconnectedOrAMenuIsOpen(string state)
    {
        // With a menu already open, the second press must not add another window, so this case
        // expects a count of 1.
        if (state == "menu open")
            PressHotkey();
        // Any non-null object stands for a focused text element.
        UiInput.UiInputSystem.InputFocusableElement = state == "text field" ? new object() : null;
        Globals.Game!.Terminal.Active = state == "terminal";
        if (state == "disconnected")
            NetworkManager.Disconnect();
        // Focus and the terminal flag are static and the constructor does not reset them, so they
        // are cleared here even when the assertion fails. A disconnect needs no undo, because the
        // next test's constructor connects again.
        try
        {
            PressHotkey();
            Assert.Equal(state == "menu open" ? 1 : 0, Windows.Count);
        }
        finally
        {
            UiInput.UiInputSystem.InputFocusableElement = null;
            Globals.Game.Terminal.Active = false;
        }
    }

    [Fact]
    public void ServerErrorAnswer_IsShownAsAnError()
    {
        // Peer ids from AddPlayer start at 1, so peer -1 was never joined and the server answers
        // its targets request with an error.
        NetworkManager.Connect(new NetworkPeer(-1));

        PressHotkey();

        Assert.Equal([Text("status.targets_failed")], Labels(Windows.Single()));
    }

    [Fact]
    public void TargetButtons_AreDisabledWithoutCoinsOrOnCooldown()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        // Removes Ada's three coins, so the target button must be disabled.
        Inventory.Slots.Clear();
        PressHotkey();
        Assert.Equal(Text("status.no_coin"), Labels(Windows.Single()).Last());
        Assert.False(Buttons(Windows.Single()).Single().Enabled);
        Windows.Single().Close();

        Inventory.Slots.Add(Coin(Travelers, 2));
        // A trip sent straight to the server starts the cooldown before the menu opens.
        Teleport(WayhomeTargetKind.Home, town.Model.Id);
        PressHotkey();

        // The [2..] skips the title and coin-count labels that the first test checks.
        Assert.Equal([string.Format(Text("ui.cooldown_remaining"), 30), Text("status.cooldown")], Labels(Windows.Single())[2..]);
        Assert.False(Buttons(Windows.Single()).Single().Enabled);
    }

    [Fact]
    public void MapClick_OnTownCoreOrUpgradedAltarConfirmsTheTrip_ElsewhereIsLeftToTheMap()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        // Upgrade level 0 makes this altar no valid target. The click at (20.5, 11) lies inside
        // its tiles 20-21 by 10-13, yet returns true, which leaves it to the map, just as the
        // empty spot at (40, 40) does.
        AddAltar(town, new Rectangle(20, 10, 2, 4), upgradeLevel: 0);
        var map = OpenMap();

        Assert.True(map.CursorClickOnMap(new Vector2(20.5f, 11f)));
        Assert.True(map.CursorClickOnMap(new Vector2(40f, 40f)));
        // Only the map window is open, so neither click asked for confirmation.
        Assert.Single(Windows);

        AddAltar(town, new Rectangle(30, 10, 2, 4));
        // Default level 1 altar at tiles 30-31 by 10-13; 13.9 lies just inside the bottom edge,
        // which ends before 14. False means the plug-in took the click and opened a confirmation.
        Assert.False(map.CursorClickOnMap(new Vector2(31.5f, 13.9f)));
        Assert.Equal(string.Format(Text("ui.confirm"), 1, string.Format(Text("target.altar"), "Oakford")), Labels(Windows.Last()).Single());
        Windows.Last().Close();

        // (13.9, 10) falls inside the core at tiles 10-13, near its right edge.
        Assert.False(map.CursorClickOnMap(new Vector2(13.9f, 10f)));
        Confirm();
        Assert.Empty(Windows);
        Assert.Equal(new Vector3(192f, 192f, 0f), Character.Position);
    }

    [Fact]
    public void MapClick_SaysSoWhenUnavailableOnCooldownOrWithoutCoins()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        var map = OpenMap();
        // Starts the cooldown, so the first click below is refused for that reason.
        Teleport(WayhomeTargetKind.Home, town.Model.Id);

        Assert.False(map.CursorClickOnMap(new Vector2(11f, 11f)));
        Assert.Equal(Text("status.cooldown"), Chat.Last());

        // Advancing play time by 31 seconds lets the cooldown run out, so the next refusal comes
        // from the cleared inventory.
        ServerGameState.PlayTimeSeconds += 31;
        Inventory.Slots.Clear();
        Assert.False(map.CursorClickOnMap(new Vector2(11f, 11f)));
        Assert.Equal(Text("status.no_coin"), Chat.Last());

        // Removing the world that the core's ExteriorWorldId names (its interior, see AddBuilding)
        // makes the town an unavailable target.
        ServerGameState.Worlds.Remove(ServerGameState.Buildings[town.Model.TownCoreId].InstanceModel.ExteriorWorldId);
        Assert.False(map.CursorClickOnMap(new Vector2(11f, 11f)));
        Assert.Equal(Text("status.target_unavailable"), Chat.Last());
        // None of the three refusals opened a confirmation; the only window is the map.
        Assert.Single(Windows);
    }

    /// <summary>
    /// Adding the map to the desktop puts it into Windows, so assertions on window counts include
    /// it.
    /// </summary>
    private static WorldOverviewWindow OpenMap()
    {
        var map = new WorldOverviewWindow();
        UiInput.CandideUiSystem.Desktop!.AddWindow(map);
        return map;
    }
}
