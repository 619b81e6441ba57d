/*
 * xUnit tests for the server side of the coin-paid wayhome teleport, run against the world,
 * player, inventory and config that the PluginTest base fixture sets up. Each test builds towns,
 * altars, entities or players with the fixture helpers, changes settings through Set, and then
 * calls RequestTargets or Teleport. The checks look at the returned answer or localized status
 * text, and at the effects left on Character, Inventory and ServerGameState. Cooldowns are
 * measured on ServerGameState.PlayTimeSeconds, which is why a test can move time forward by adding
 * to that value.
 */
using Candide.Multiplayer.Network;
using CandideServer;
using CandideServer.MessageModels;
using CandideServer.Models.Spells;
using CandideServer.Models.Worlds;
using CandideServer.ServerManagers;
using Microsoft.Xna.Framework;
using Shared;
using Shared.Combat.Projectiles;
using Shared.Combat.Spells;
using Shared.Combat.Spells.Casting;
using Shared.Combat.Spells.Parameters;
using Shared.Entity.Components;
using Shared.Models.Items;
using WayhomeCoins.Configuration;
using WayhomeCoins.Features;
using Xunit;

namespace WayhomeCoins.Tests;

public sealed class ServerTests : PluginTest
{
    /// <summary>
    /// Base entity id that these tests spawn to make Tent targets.
    /// </summary>
    private static readonly Guid TentBaseId = Guid.Parse("5a34399a-9a36-4447-ad3c-908ffbad824a");

    [Fact]
    public void GetTargets_ListsTheWorldsTargetsWithCostsCoinsAndCooldown()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        var altar = AddAltar(town, new Rectangle(20, 10, 2, 4));
        var tent = AddEntity(TentBaseId, new Vector3(800f, 800f, 0f));
        var grave = AddEntity(EntityIds.PlayerGrave, new Vector3(300f, 300f, 0f));
        Player.LastGraveId = grave.Id;
        var bram = AddPlayer("Bram", new Vector3(640f, 320f, 0f));
        Inventory.Slots.Add(Coin(Market, 2));

        // CoinCount 5 is the two Market coins added above plus the three Travelers coins the
        // fixture inventory already holds (see the count of 3 in the next test).
        var answer = RequestTargets()!;

        Assert.Equal(5, answer.CoinCount);
        Assert.Equal(0f, answer.CooldownRemainingSeconds);
        // The expected order is home, altar, tent, grave, player, and the altar name is formatted
        // with the town it belongs to.
        Assert.Equal(
            [
                (WayhomeTargetKind.Home, town.Model.Id, "Oakford"),
                (WayhomeTargetKind.Altar, altar.InstanceModel.Id, string.Format(Text("target.altar"), "Oakford")),
                (WayhomeTargetKind.Tent, tent.Id, Text("target.tent")),
                (WayhomeTargetKind.Grave, grave.Id, Text("target.grave")),
                (WayhomeTargetKind.Player, bram.CharacterModel.Character.EntityId, string.Format(Text("target.player"), "Bram"))
            ],
            answer.Targets.Select(target => (target.Kind, target.TargetId, target.Name)));
        // With distance cost left off, every target costs only the base single coin.
        Assert.All(answer.Targets, target => Assert.Equal(1, target.CoinCost));
    }

    [Fact]
    public void Teleport_SpendsMarketCoinFirst_MovesPlayer_StartsCooldown_AndAnswers()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        Inventory.Slots.Add(Coin(Market, 1));

        Assert.Equal(Text("status.teleport.success"), Teleport(WayhomeTargetKind.Home, town.Model.Id));

        Assert.Equal(Overworld.Id, Character.WorldId);
        // The arrival point matches the center of the 4x4 town rectangle: tile 10+2 = 12, times
        // 16-pixel tiles, gives 192.
        Assert.Equal(new Vector3(192f, 192f, 0f), Character.Position);
        Assert.Equal(0, Inventory.GetItemCount(Market));
        // The Market coin was spent, so the three Travelers coins the fixture holds are untouched.
        Assert.Equal(3, Inventory.GetItemCount(Travelers));
        Assert.Equal(30f, RequestTargets()!.CooldownRemainingSeconds);
    }

    [Fact]
    public void Teleport_RefusesDisabledKindUnknownTargetMissingCoinsAndCooldown_EachWithItsKey()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        Set(ConfigManager.GraveTargetEnabled, false);
        // The kind switch is checked before the id is looked up, so a valid town id sent as Grave
        // still gets target_disabled.
        Assert.Equal(Text("status.target_disabled"), Teleport(WayhomeTargetKind.Grave, town.Model.Id));
        Assert.Equal(Text("status.target_unavailable"), Teleport(WayhomeTargetKind.Home, Guid.NewGuid()));

        Inventory.Slots.Clear();
        Assert.Equal(Text("status.no_coin"), Teleport(WayhomeTargetKind.Home, town.Model.Id));
        // A refused teleport leaves the character at the fixture's starting position.
        Assert.Equal(new Vector3(4000f, 2400f, 0f), Character.Position);

        Inventory.Slots.Add(Coin(Travelers, 2));
        // This teleport spends one of the two Travelers coins and starts the cooldown; the refused
        // second call spends nothing, leaving 1.
        Teleport(WayhomeTargetKind.Home, town.Model.Id);
        Assert.Equal(Text("status.cooldown"), Teleport(WayhomeTargetKind.Home, town.Model.Id));
        Assert.Equal(1, Inventory.GetItemCount(Travelers));
    }

    [Fact]
    public void Cooldown_RunsOutOnThePlayClock()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        Teleport(WayhomeTargetKind.Home, town.Model.Id);

        // After 29.5 of the 30 cooldown seconds, 0.5 remain (compared to 3 decimal places); one
        // more second passes the limit.
        ServerGameState.PlayTimeSeconds += 29.5;
        Assert.Equal(0.5f, RequestTargets()!.CooldownRemainingSeconds, 3);
        ServerGameState.PlayTimeSeconds += 1;

        Assert.Equal(Text("status.teleport.success"), Teleport(WayhomeTargetKind.Home, town.Model.Id));
    }

    [Theory]
    [InlineData("dead")]
    [InlineData("carrying")]
    [InlineData("dungeon")]
    [InlineData("combat")]
    public void Restriction_RefusesUntilItsAllowSettingIsOn(string restriction)
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        // Each restriction has its own allow setting, and only that setting is turned on later in
        // the test.
        var allow = restriction switch
        {
            "dead" => ConfigManager.AllowTeleportWhileDead,
            "carrying" => ConfigManager.AllowTeleportWhileCarrying,
            "dungeon" => ConfigManager.AllowTeleportInDungeon,
            _ => ConfigManager.AllowTeleportInCombat
        };
        Player.Dead = restriction == "dead";
        Player.EntityModel!.CarriedEntityId = restriction == "carrying" ? Guid.NewGuid() : null;
        if (restriction == "dungeon")
        {
            var dungeon = new WorldModel { Type = WorldModel.WorldType.Town, Interior = WorldModel.InteriorType.Dungeon };
            ServerGameState.Worlds[dungeon.Id] = dungeon;
            Character.WorldId = dungeon.Id;
        }

        // An AI entity exists in every case, but only in the combat case does it have the player
        // as its aggro target, so merely having such an entity nearby does not count as combat.
        var enemy = AddEntity(Guid.NewGuid(), Vector3.Zero).EntityWrapper;
        enemy.Mask = Component.Ai;
        enemy.TargetOfAggro = restriction == "combat" ? Player.Entity : null;

        Assert.Equal(Text($"status.restricted_{restriction}"), Teleport(WayhomeTargetKind.Home, town.Model.Id));
        Set(allow, true);
        Assert.Equal(Text("status.teleport.success"), Teleport(WayhomeTargetKind.Home, town.Model.Id));
        // A successful teleport drops whatever the player was carrying.
        Assert.Null(Player.EntityModel.CarriedEntityId);
    }

    [Fact]
    public void DistanceCost_AddsACoinPerTilesPerExtraCoin_UpToTheCap_AndNothingFromInsideTheTown()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        Set(ConfigManager.DistanceCostEnabled, true);
        Set(ConfigManager.DistanceTilesPerExtraCoin, 50);
        // 120 tiles from the town at 50 tiles per extra coin gives 1 + 120/50 = 1 + 2 = 3 coins.
        Character.Position = new Vector3(192f + 120 * 16f, 192f, 0f);
        Assert.Equal(3, RequestTargets()!.Targets.Single().CoinCost);

        Set(ConfigManager.DistanceCostMaxCoins, 2);
        // The cap of 2 limits the 3 computed above.
        Assert.Equal(2, RequestTargets()!.Targets.Single().CoinCost);

        // From the town core's exterior world the distance surcharge is not added, leaving the
        // base cost of 1.
        Character.WorldId = ServerGameState.Buildings[town.Model.TownCoreId].InstanceModel.ExteriorWorldId;
        Assert.Equal(1, RequestTargets()!.Targets.Single().CoinCost);
    }

    [Fact]
    public void Spending_TakesMarketCoinsFromEverySlotBeforeTravelersCoins()
    {
        var town = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        Set(ConfigManager.DistanceCostEnabled, true);
        Set(ConfigManager.DistanceTilesPerExtraCoin, 50);
        // 100 tiles gives 1 + 2 = 3 coins. The two Market coins come first, from the first slot
        // and from the last one, then one of the three Travelers coins, which leaves 2.
        Character.Position = new Vector3(192f + 100 * 16f, 192f, 0f);
        Inventory.Slots.Insert(0, Coin(Market, 1));
        Inventory.Slots.Add(Coin(Market, 1));

        Assert.Equal(Text("status.teleport.success"), Teleport(WayhomeTargetKind.Home, town.Model.Id));

        Assert.Equal(0, Inventory.GetItemCount(Market));
        Assert.Equal(2, Inventory.GetItemCount(Travelers));
    }

    [Fact]
    public void OwnTownAndTent_AreTheOnlyOnesUnlessAnyTownAndTentIsOn()
    {
        var home = AddTown("Oakford", new Rectangle(10, 10, 4, 4));
        var other = AddTown("Elmstead", new Rectangle(60, 10, 4, 4));
        // The owner_character_id parameter on the town core marks Oakford as this character's own
        // town.
        ServerGameState.Buildings[home.Model.TownCoreId].InstanceModel.Parameters = new() { ["owner_character_id"] = Character.EntityId.ToString() };
        var ownTent = AddEntity(TentBaseId, new Vector3(800f, 800f, 0f));
        var otherTent = AddEntity(TentBaseId, new Vector3(900f, 800f, 0f));
        // The spawn point entity is what makes this tent the character's own.
        Player.CharacterModel.SpawnPointEntityId = ownTent.Id;
        Player.CharacterModel.SpawnWorldId = Overworld.Id;
        Player.CharacterModel.SpawnPosition = new Vector2(800f, 816f);

        Set(ConfigManager.AnyTownAndTentTargetEnabled, false);
        // With the any-town setting off, only the owned town and tent are listed, and the others
        // are refused as unavailable rather than disabled.
        Assert.Equal([home.Model.Id, ownTent.Id], RequestTargets()!.Targets.Select(target => target.TargetId));
        Assert.Equal(Text("status.target_unavailable"), Teleport(WayhomeTargetKind.Tent, otherTent.Id));
        Assert.Equal(Text("status.target_unavailable"), Teleport(WayhomeTargetKind.Home, other.Model.Id));

        ConfigManager.AnyTownAndTentTargetEnabled.Value = true;
        Assert.Equal([home.Model.Id, other.Model.Id, ownTent.Id, otherTent.Id], RequestTargets()!.Targets.Select(target => target.TargetId));
        Assert.Equal(Text("status.teleport.success"), Teleport(WayhomeTargetKind.Tent, otherTent.Id));
        // Arrival is 16 pixels below the tent (900,800 to 900,816), the same offset as the spawn
        // position set above.
        Assert.Equal(new Vector3(900f, 816f, 0f), Character.Position);
    }

    [Fact]
    public void Grave_OfAnotherCharacterIsRefused()
    {
        // A grave whose character_id names another character is left out of the list and refused
        // as a teleport target, even though it is the player's LastGraveId.
        var grave = AddEntity(EntityIds.PlayerGrave, new Vector3(300f, 300f, 0f), new() { ["character_id"] = Guid.NewGuid().ToString() });
        Player.LastGraveId = grave.Id;

        Assert.Empty(RequestTargets()!.Targets);
        Assert.Equal(Text("status.target_unavailable"), Teleport(WayhomeTargetKind.Grave, grave.Id));
    }

    [Fact]
    public void TeleportHomeSpell_RefusedWithCooldownWhileOnCooldown_DoCastStartsIt()
    {
        var spell = new ServerScriptedSpell();
        var teleportHome = new ServerSpellCastingContext
        {
            Context = new SpellCastingContext { SpellTypeArgs = new ScriptedSpellArgs { Script = "player-teleport-home" }, Target = Character.EntityId }
        };
        var otherSpell = new ServerSpellCastingContext
        {
            Context = new SpellCastingContext { SpellTypeArgs = new ScriptedSpellArgs { Script = "player-heal" }, Target = Character.EntityId }
        };
        // The spell route and the coin route share one cooldown: casting starts the same 30
        // seconds that RequestTargets reports, and a different script is not blocked by it.
        Assert.Equal(CanCastSpellResult.Success, spell.CanCast(teleportHome));

        spell.DoCast(new ProjectileSystem(), teleportHome, new CastSpellArgs());

        Assert.Equal(CanCastSpellResult.Cooldown, spell.CanCast(teleportHome));
        Assert.Equal(CanCastSpellResult.Success, spell.CanCast(otherSpell));
        Assert.Equal(30f, RequestTargets()!.CooldownRemainingSeconds);
    }

    [Fact]
    public void Offering_RefusedWhileTheAltarHoldsAMarketCoin_AndThePlayerIsTold()
    {
        var altar = AddAltar(AddTown("Oakford", new Rectangle(10, 10, 4, 4)), new Rectangle(20, 10, 2, 4));
        // Coin builds a stack of any item id, here an apple stack next to a Market coin.
        var storage = new SharedInventoryModel { Slots = { Coin("food:apple", 3), Coin(Market, 1) } };
        ServerGameState.Inventories[storage.Id] = storage;
        altar.InstanceModel.StorageInventoryId = storage.Id;

        // The refusal leaves the Market coin in storage and posts the status message to the
        // player's chat.
        Assert.False(OfferingsServerManager.TryHandInOffering(altar.InstanceModel.Id, Character.EntityId));
        Assert.Equal(1, storage.GetItemCount(Market));
        Assert.Equal(Text("status.market_coin_not_offering"), Chat.Last());

        storage.Slots.RemoveAt(1);
        Assert.True(OfferingsServerManager.TryHandInOffering(altar.InstanceModel.Id, Character.EntityId));
        // Once the Market coin is gone the offering is accepted and the storage slots are emptied.
        Assert.Empty(storage.Slots);
    }
}
