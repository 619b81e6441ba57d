/*
 * Serves the server side of a coin-paid teleport feature. A player can ask for the list of
 * reachable destinations, along with their coin balance, the cost of each destination and the
 * cooldown still left. A player can also ask to be moved to one chosen destination. Both requests
 * map the sending peer to a joined player and inventory, then use per-kind resolvers that turn a
 * target id into a world id and a position. A teleport runs in order through enabled-kind,
 * resolution, restriction, cost, cooldown and balance checks, then coin spending, detaching,
 * moving and setting the cooldown. Cooldowns are kept in one static dictionary keyed by character
 * entity id and measured in world play-time seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CandideCreator.Shared.Helpers;
using CandideServer;
using CandideServer.Entities;
using CandideServer.EventBus;
using CandideServer.Models.Player;
using CandideServer.Models.Town;
using CandideServer.Models.Worlds;
using CandideServer.Server;
using CandideServer.ServerManagers;
using CandideServer.ServerServices;
using CandideServer.SimulationModels;
using CandideServer.SyncStrategies;
using CandideServer.Toolkit;
using Microsoft.Xna.Framework;
using Shared;
using Shared.Data;
using Shared.Entity.Components;
using Shared.Helpers;
using Shared.Models.Construction;
using Shared.Models.Items;
using WayhomeCoins.Configuration;
using WayhomeCoins.Networking;

namespace WayhomeCoins.Features;

internal static class WayhomeServer
{
    /// <summary>
    /// Item ids accepted as payment; IsWayhomeCoinId lets other code recognise either one.
    /// </summary>
    public const string TravelersCoinId = "consumable:travelers_coin";
    public const string MarketCoinId = "wayhomecoins:market_wayhome_coin";
    public const string MarketShopId = "wayhomecoins:market_wayhome_shop";

    /// <summary>
    /// Array order is the spending priority: TrySpendCoins uses up market coins before traveler's
    /// coins, while GetCoinCount sums both.
    /// </summary>
    private static readonly string[] SpendableCoinIds =
    {
        MarketCoinId,
        TravelersCoinId
    };

    /// <summary>
    /// Compared against an entity's BaseId by IsTentEntity to decide whether that entity counts as
    /// a tent.
    /// </summary>
    private static readonly Guid TentBaseId = Guid.Parse("5a34399a-9a36-4447-ad3c-908ffbad824a");

    /// <summary>
    /// Holds the world play-time second at which each character may teleport again. Only
    /// SetCooldown writes to it, and it removes an entry only when the configured cooldown is zero
    /// or less.
    /// </summary>
    private static readonly Dictionary<Guid, double> NextReadyTimeByCharacter = new();

    /// <summary>
    /// Answers with error code 1 when the feature is inactive, when the peer cannot be mapped to a
    /// player whose inventory is found, or when anything throws.
    /// </summary>
    [EventBus(WayhomeEventKeys.GetTargets, handOver: true)]
    public static void OnGetTargets(WayhomeTargetsRequest request, EventBusArgs args)
    {
        try
        {
            if (
                !ConfigManager.Active ||
                !TryGetPlayer(args, out _, out var player, out var inventory)
            )
            {
                BaseServer.Instance.SendGetResponseError(args, 1);
                return;
            }

            // The coin count is summed over both coin ids, and GetTargets has already filled in
            // each target's CoinCost.
            BaseServer.Instance.SendGetResponseMessage(args, new WayhomeTargetsResponse
            {
                Targets = GetTargets(player).ToArray(),
                CoinCount = GetCoinCount(inventory),
                CooldownRemainingSeconds = GetCooldownRemaining(player)
            }, true);
        }
        catch (Exception exception)
        {
            WayhomeCoins.Logger?.LogError($"Get wayhome targets failed: {exception}");
            BaseServer.Instance.SendGetResponseError(args, 1);
        }
    }

    /// <summary>
    /// Replies with a separate success or failure event that carries a localisation key. Exceptions
    /// are logged and reported with the generic failure key.
    /// </summary>
    [EventBus(WayhomeEventKeys.Teleport, handOver: true)]
    public static void OnTeleport(WayhomeTeleportRequest request, EventBusArgs args)
    {
        try
        {
            if (TryTeleportFromMessage(request, args, out var failKey))
            {
                SendResult(args, WayhomeEventKeys.TeleportSucceeded, "status.teleport.success");
                return;
            }

            SendResult(args, WayhomeEventKeys.TeleportFailed, failKey);
        }
        catch (Exception exception)
        {
            WayhomeCoins.Logger?.LogError($"Wayhome teleport failed: {exception}");
            SendResult(args, WayhomeEventKeys.TeleportFailed, "status.teleport.failed");
        }
    }

    /// <summary>
    /// The fail key depends on which check fails first, so a disabled kind reports target_disabled
    /// even if its target would not resolve either.
    /// </summary>
    public static bool TryTeleportFromMessage(
        WayhomeTeleportRequest? request,
        EventBusArgs args,
        out string failKey)
    {
        // This default key covers a null request, an inactive feature and an unknown peer.
        failKey = "status.teleport.failed";
        if (
            request == null ||
            !ConfigManager.Active ||
            !TryGetPlayer(args, out _, out var player, out var inventory)
        )
        {
            return false;
        }

        if (!IsTargetKindEnabled(request.Kind))
        {
            failKey = "status.target_disabled";
            return false;
        }

        // Resolves the target again from current game state instead of relying on the earlier
        // list, so a target that has gone since the list was sent fails here.
        if (!TryResolveTarget(player, request.Kind, request.TargetId, out var worldId, out var position))
        {
            failKey = "status.target_unavailable";
            return false;
        }

        // CanTeleportNow overwrites failKey, and on success it leaves it null until
        // TrySpendAndMove assigns it again.
        if (!CanTeleportNow(player, out failKey))
        {
            return false;
        }

        // The cost uses the player's position at request time, so it can differ from the CoinCost
        // shown in the list if the player has moved since.
        var coinCost = GetCoinCost(player, worldId, position);
        return TrySpendAndMove(player, inventory, worldId, position, coinCost, out failKey);
    }

    /// <summary>
    /// Returns the seconds left, or 0 when there is no character, no entry, or the time has passed.
    /// For example, next-ready 500 and now 470 gives 30.
    /// </summary>
    public static float GetCooldownRemaining(ServerJoinedPlayerModel? player)
    {
        if (player?.CharacterModel?.Character == null)
        {
            return 0f;
        }

        if (!NextReadyTimeByCharacter.TryGetValue(
                player.CharacterModel.Character.EntityId,
                out var nextReadyTime))
        {
            return 0f;
        }

        // The double difference is narrowed to float only when it is positive.
        var remaining = nextReadyTime - ServerGameState.GetWorldPlayTimeSeconds();
        return remaining > 0d ? (float)remaining : 0f;
    }

    /// <summary>
    /// Builds the list in a fixed order: homes, altars, tents, the grave, then players. Each group
    /// is added only when its config entry is true, and a missing entry counts as off.
    /// </summary>
    private static List<WayhomeTargetInfo> GetTargets(ServerJoinedPlayerModel player)
    {
        var result = new List<WayhomeTargetInfo>();
        if (ConfigManager.HomeTargetEnabled?.Value ?? false)
        {
            AddTownTargets(player, result);
        }

        if (ConfigManager.AltarTargetEnabled?.Value ?? false)
        {
            AddAltarTargets(result);
        }

        if (ConfigManager.TentTargetEnabled?.Value ?? false)
        {
            AddTentTargets(player, result);
        }

        // The grave's id is the player's LastGraveId. Without one, Guid.Empty makes
        // TryResolveGrave fail, so no grave entry is added.
        if (
            (ConfigManager.GraveTargetEnabled?.Value ?? false) &&
            TryResolveGrave(player, player.LastGraveId ?? Guid.Empty, out _, out _, out var grave))
        {
            result.Add(new WayhomeTargetInfo
            {
                Kind = WayhomeTargetKind.Grave,
                TargetId = grave.Id,
                Name = Text("target.grave"),
                Icon = "map_marker:gravestone"
            });
        }

        if (ConfigManager.PlayerTargetEnabled?.Value ?? false)
        {
            AddPlayerTargets(player, result);
        }

        // Costs are filled in only after every target is collected, which resolves each target a
        // second time.
        ApplyTargetCosts(player, result);
        return result;
    }

    /// <summary>
    /// Dispatches on kind. Unknown values go through Invalid, which clears the outputs and returns
    /// false.
    /// </summary>
    private static bool TryResolveTarget(
        ServerJoinedPlayerModel player,
        WayhomeTargetKind kind,
        Guid targetId,
        out Guid worldId,
        out Vector3 position)
    {
        return kind switch
        {
            WayhomeTargetKind.Home =>
                TryResolveTownCore(player, targetId, out _, out worldId, out position, out _),
            WayhomeTargetKind.Altar =>
                TryResolveAltar(targetId, out worldId, out position, out _),
            WayhomeTargetKind.Grave =>
                TryResolveGrave(player, targetId, out worldId, out position, out _),
            WayhomeTargetKind.Tent =>
                TryResolveTent(player, targetId, out worldId, out position, out _),
            WayhomeTargetKind.Player =>
                TryResolvePlayer(player, targetId, out worldId, out position, out _),
            _ =>
                Invalid(out worldId, out position)
        };
    }

    /// <summary>
    /// Nothing is listed unless the world flag is set. Otherwise every building of every town is
    /// scanned, and each one TryResolveAltar accepts is added with its town's name formatted into
    /// the localized template.
    /// </summary>
    private static void AddAltarTargets(List<WayhomeTargetInfo> result)
    {
        if (!ServerGameState.WorldFlags.HasFlag("worship_flag:altar_teleport"))
        {
            return;
        }

        foreach (var town in ServerGameState.Towns.Values)
        {
            foreach (var buildingId in town.Model.BuildingIds)
            {
                if (TryResolveAltar(buildingId, out _, out _, out var building))
                {
                    result.Add(new WayhomeTargetInfo
                    {
                        Kind = WayhomeTargetKind.Altar,
                        TargetId = building!.InstanceModel.Id,
                        Name = string.Format(Text("target.altar"), GetTownTargetName(town)),
                        Icon = "altar"
                    });
                }
            }
        }
    }

    /// <summary>
    /// Accepts only a non-empty id while the world flag is set, for an existing building of type
    /// "altar" whose construction data has UpgradeLevel at least 1 and whose exterior resolves. The
    /// position is shifted toward the bottom row.
    /// </summary>
    private static bool TryResolveAltar(
        Guid targetId,
        out Guid worldId,
        out Vector3 position,
        out BuildingSimulationModel? building)
    {
        worldId = Guid.Empty;
        position = default;
        building = null;

        if (
            targetId == Guid.Empty ||
            !ServerGameState.WorldFlags.HasFlag("worship_flag:altar_teleport") ||
            !ServerGameState.TryGetBuilding(targetId, out building) ||
            building!.InstanceModel.BuildingTypeId != "altar")
        {
            return false;
        }

        // An unknown construction id yields null, which rejects the altar.
        var construction = ConstructionDataBase.GetConstructionOrNull(
            building.InstanceModel.ConstructionId);
        return construction is not null &&
               construction.UpgradeLevel >= 1 &&
               TryResolveBuildingOutside(building, out worldId, out position, bottomCenter: true);
    }

    /// <summary>
    /// With the any-town option, every town whose core resolves is listed. Otherwise only the
    /// player's own town, found by TryGetPlayerTown, is listed.
    /// </summary>
    private static void AddTownTargets(
        ServerJoinedPlayerModel player,
        List<WayhomeTargetInfo> result)
    {
        if (CanUseAnyTownAndTentTargets())
        {
            foreach (var town in ServerGameState.Towns.Values)
            {
                if (TryResolveTownCore(town, out _, out _, out _))
                {
                    result.Add(new WayhomeTargetInfo
                    {
                        Kind = WayhomeTargetKind.Home,
                        TargetId = town.Model.Id,
                        Name = GetTownTargetName(town),
                        Icon = "town_core"
                    });
                }
            }

            return;
        }

        if (TryResolvePlayerTownCore(player, out var playerTown, out _, out _, out _))
        {
            result.Add(new WayhomeTargetInfo
            {
                Kind = WayhomeTargetKind.Home,
                TargetId = playerTown.Model.Id,
                Name = GetTownTargetName(playerTown),
                Icon = "town_core"
            });
        }
    }

    /// <summary>
    /// With the any-town option and a concrete id, the town is looked up directly. Otherwise the
    /// player's own town is resolved, and the request is accepted only for Guid.Empty or that
    /// town's id, so other towns' ids fail when the option is off.
    /// </summary>
    private static bool TryResolveTownCore(
        ServerJoinedPlayerModel player,
        Guid targetId,
        out ServerTownModel? town,
        out Guid worldId,
        out Vector3 position,
        out BuildingSimulationModel? building)
    {
        // With the option on but an empty id, this falls through to the player's own town.
        if (CanUseAnyTownAndTentTargets() && targetId != Guid.Empty)
        {
            town = null;
            worldId = Guid.Empty;
            position = default;
            building = null;
            return ServerGameState.Towns.TryGetValue(targetId, out town) &&
                   TryResolveTownCore(town, out worldId, out position, out building);
        }

        return TryResolvePlayerTownCore(player, out town, out worldId, out position, out building) &&
               (targetId == Guid.Empty || town!.Model.Id == targetId);
    }

    /// <summary>
    /// Guards against a null player or character before TryGetPlayerTown dereferences
    /// CharacterModel.
    /// </summary>
    private static bool TryResolvePlayerTownCore(
        ServerJoinedPlayerModel player,
        out ServerTownModel? town,
        out Guid worldId,
        out Vector3 position,
        out BuildingSimulationModel? building)
    {
        town = null;
        worldId = Guid.Empty;
        position = default;
        building = null;

        if (player?.CharacterModel?.Character == null)
        {
            return false;
        }

        return TryGetPlayerTown(player, out town) &&
               TryResolveTownCore(town!, out worldId, out position, out building);
    }

    /// <summary>
    /// Uses the town core building, found through the town's TownCoreId, and places the player at
    /// the centre of its tile bounds.
    /// </summary>
    private static bool TryResolveTownCore(
        ServerTownModel? town,
        out Guid worldId,
        out Vector3 position,
        out BuildingSimulationModel? building)
    {
        worldId = Guid.Empty;
        position = default;
        building = null;

        if (town?.Model == null ||
            !ServerGameState.Buildings.TryGetValue(town.Model.TownCoreId, out building))
        {
            return false;
        }

        return TryResolveBuildingOutside(building, out worldId, out position, bottomCenter: false);
    }

    /// <summary>
    /// The destination is the parent world of the building's exterior world. A building whose
    /// exterior world is unknown or has no parent cannot be a target.
    /// </summary>
    private static bool TryResolveBuildingOutside(
        BuildingSimulationModel? building,
        out Guid worldId,
        out Vector3 position,
        bool bottomCenter)
    {
        worldId = Guid.Empty;
        position = default;
        if (
            building == null ||
            !ServerGameState.Worlds.TryGetValue(building.InstanceModel.ExteriorWorldId, out var exterior) ||
            !exterior.ParentWorldId.HasValue
        )
        {
            return false;
        }

        worldId = exterior.ParentWorldId.Value;
        var xy = TileBoundsHelper.GetCenteredPositionFromTileBounds(building.InstanceModel.TileBounds);
        if (bottomCenter)
        {
            // Moves Y by (height/2 − 1) tiles of 16 units from the centre. A building 4 tiles high
            // moves 16 units, and one 2 tiles high does not move.
            xy.Y += (building.InstanceModel.TileBounds.Height / 2f - 1f) * 16f;
        }

        position = xy.ToVector3Xy();
        return true;
    }

    /// <summary>
    /// First checks whether the character's spawn is in a town interior world tied to a building
    /// that has a town id, and if so uses that town.
    /// </summary>
    private static bool TryGetPlayerTown(ServerJoinedPlayerModel player, out ServerTownModel? town)
    {
        town = null;
        var spawn = PlayerCharacterServerManager.GetCharacterSpawn(player.CharacterModel);
        if (
            ServerGameState.Worlds.TryGetValue(spawn.Item1, out var world) &&
            world.Type == WorldModel.WorldType.Town &&
            world.Interior == WorldModel.InteriorType.Interior &&
            world.BuildingId.HasValue &&
            ServerGameState.TryGetBuilding(world.BuildingId.Value, out var building) &&
            building.InstanceModel.TownId.HasValue &&
            ServerGameState.TryGetTown(building.InstanceModel.TownId.Value, out town))
        {
            return true;
        }

        // Falls back to the first town whose core building has an owner_character_id parameter
        // that parses to this character. Dictionary order decides which town wins when several
        // match.
        var characterId = player.CharacterModel.Character.EntityId;
        foreach (var candidate in ServerGameState.Towns.Values)
        {
            if (
                ServerGameState.TryGetBuilding(candidate.Model.TownCoreId, out var core) &&
                core.InstanceModel.Parameters != null &&
                core.InstanceModel.Parameters.TryGetValue("owner_character_id", out var ownerId) &&
                Guid.TryParse(ownerId, out var parsedOwnerId) &&
                parsedOwnerId == characterId)
            {
                town = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lists every joined player that CanTeleportToPlayer accepts, formatting each name into the
    /// localized template.
    /// </summary>
    private static void AddPlayerTargets(
        ServerJoinedPlayerModel player,
        List<WayhomeTargetInfo> result)
    {
        foreach (var candidate in PlayerServerService.JoinedPlayers.Values)
        {
            if (!CanTeleportToPlayer(player, candidate))
            {
                continue;
            }

            result.Add(new WayhomeTargetInfo
            {
                Kind = WayhomeTargetKind.Player,
                TargetId = candidate.CharacterModel.Character.EntityId,
                Name = string.Format(Text("target.player"), GetPlayerName(candidate)),
                Icon = "ui:citizen"
            });
        }
    }

    /// <summary>
    /// Scans joined players for the character entity id and applies the same checks as the list.
    /// The destination is the target's position offset by 16 units along X.
    /// </summary>
    private static bool TryResolvePlayer(
        ServerJoinedPlayerModel player,
        Guid targetId,
        out Guid worldId,
        out Vector3 position,
        out ServerJoinedPlayerModel? target)
    {
        worldId = Guid.Empty;
        position = default;
        target = null;
        if (targetId == Guid.Empty)
        {
            return false;
        }

        foreach (var candidate in PlayerServerService.JoinedPlayers.Values)
        {
            if (candidate.CharacterModel?.Character?.EntityId != targetId ||
                !CanTeleportToPlayer(player, candidate))
            {
                continue;
            }

            target = candidate;
            worldId = candidate.CharacterModel.Character.WorldId;
            position = candidate.CharacterModel.Character.Position
                       + new Vector3(16f, 0f, 0f);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves only the player's most recent grave (LastGraveId). It must exist as a PlayerGrave
    /// entity and pass the ownership check, and the destination is 16 units along Y from it.
    /// </summary>
    private static bool TryResolveGrave(
        ServerJoinedPlayerModel player,
        Guid targetId,
        out Guid worldId,
        out Vector3 position,
        out ServerEntityModel? grave)
    {
        worldId = Guid.Empty;
        position = default;
        grave = null;

        if (
            targetId == Guid.Empty ||
            player.LastGraveId != targetId ||
            !ServerGameState.TryGetServerEntity(targetId, out grave, nameof(TryResolveGrave)) ||
            grave.BaseId != EntityIds.PlayerGrave ||
            !GraveBelongsToPlayer(grave, player.CharacterModel.Character.EntityId)
        )
        {
            return false;
        }

        worldId = grave.WorldId;
        position = grave.Position + new Vector3(0f, 16f, 0f);
        return true;
    }

    /// <summary>
    /// With the any-town option, every tent entity is listed. The HashSet skips repeated ids
    /// because Add returns false for a duplicate. Otherwise only the player's spawn-point tent is
    /// listed.
    /// </summary>
    private static void AddTentTargets(
        ServerJoinedPlayerModel player,
        List<WayhomeTargetInfo> result)
    {
        if (CanUseAnyTownAndTentTargets())
        {
            var listedIds = new HashSet<Guid>();
            foreach (var tent in ServerGameState.Entities.Values)
            {
                if (!IsTentEntity(tent) || !listedIds.Add(tent.Id))
                {
                    continue;
                }

                result.Add(new WayhomeTargetInfo
                {
                    Kind = WayhomeTargetKind.Tent,
                    TargetId = tent.Id,
                    Name = GetTentTargetName(tent),
                    Icon = "tent_red"
                });
            }

            return;
        }

        if (!TryResolvePlayerTent(player, out _, out _, out var playerTent))
        {
            return;
        }

        result.Add(new WayhomeTargetInfo
        {
            Kind = WayhomeTargetKind.Tent,
            TargetId = playerTent!.Id,
            Name = GetTentTargetName(playerTent),
            Icon = "tent_red"
        });
    }

    /// <summary>
    /// Follows the same pattern as towns: with the option and a concrete id, the tent is looked up
    /// directly and the destination is 16 units along Y from it. Otherwise only the player's spawn
    /// tent is accepted.
    /// </summary>
    private static bool TryResolveTent(
        ServerJoinedPlayerModel player,
        Guid targetId,
        out Guid worldId,
        out Vector3 position,
        out ServerEntityModel? tentEntity)
    {
        if (CanUseAnyTownAndTentTargets() && targetId != Guid.Empty)
        {
            worldId = Guid.Empty;
            position = default;
            tentEntity = null;
            if (!ServerGameState.Entities.TryGetValue(targetId, out tentEntity) ||
                !IsTentEntity(tentEntity))
            {
                return false;
            }

            worldId = tentEntity.WorldId;
            position = tentEntity.Position + new Vector3(0f, 16f, 0f);
            return true;
        }

        return TryResolvePlayerTent(player, out worldId, out position, out tentEntity) &&
               (targetId == Guid.Empty || tentEntity!.Id == targetId);
    }

    /// <summary>
    /// Requires both a spawn point entity id and a spawn position, and that entity must still exist
    /// as a tent. The destination is the character's recorded spawn world and position, not the
    /// tent's own.
    /// </summary>
    private static bool TryResolvePlayerTent(
        ServerJoinedPlayerModel player,
        out Guid worldId,
        out Vector3 position,
        out ServerEntityModel? tentEntity)
    {
        worldId = Guid.Empty;
        position = default;
        tentEntity = null;

        var character = player!.CharacterModel;
        if (
            !character.SpawnPointEntityId.HasValue ||
            !character.SpawnPosition.HasValue
        )
        {
            return false;
        }

        if (
            !ServerGameState.Entities.TryGetValue(
                character.SpawnPointEntityId.Value,
                out tentEntity
            ) ||
            !IsTentEntity(tentEntity)
        )
        {
            return false;
        }

        worldId = character.SpawnWorldId;
        position = character.SpawnPosition.Value.ToVector3Xy();
        return true;
    }

    /// <summary>
    /// Cooldown and balance are checked before anything is spent, and the cooldown starts only
    /// after the move.
    /// </summary>
    private static bool TrySpendAndMove(
        ServerJoinedPlayerModel player,
        SharedInventoryModel? inventory,
        Guid worldId,
        Vector3 position,
        int coinCost,
        out string failKey)
    {
        failKey = "status.teleport.failed";
        if (GetCooldownRemaining(player) > 0f)
        {
            failKey = "status.cooldown";
            return false;
        }

        // Reports no_coin before any item is removed when the balance is too low.
        if (GetCoinCount(inventory) < coinCost)
        {
            failKey = "status.no_coin";
            return false;
        }

        if (!TrySpendCoins(inventory, coinCost))
        {
            failKey = "status.no_coin";
            return false;
        }

        // CanTeleportNow has already refused carrying players unless the config allows it, so
        // detaching here only happens in the allowed case.
        DetachCarriedEntity(player);
        PlayerServerManager.MovePlayerCharacter(player, position, worldId, true);
        SetCooldown(player);
        return true;
    }

    /// <summary>
    /// Maps the peer id to a character and joined player. Fails when the peer is unknown or the
    /// character's inventory is not found.
    /// </summary>
    private static bool TryGetPlayer(
        EventBusArgs args,
        out ServerPlayerCharacter? character,
        out ServerJoinedPlayerModel? joinedPlayer,
        out SharedInventoryModel? inventory)
    {
        character = null;
        joinedPlayer = null;
        inventory = null;

        var playerInfo = PlayerServerService.GetPlayerInfoFromPeerId((int)args.Peer.Id);
        if (playerInfo == null)
        {
            return false;
        }

        (character, joinedPlayer) = playerInfo.Value;
        return ServerGameState.TryGetInventory(
            character.Character.CharacterInventoryModel.InventoryId,
            out inventory);
    }

    public static bool IsWayhomeCoinId(string itemId)
    {
        return itemId == TravelersCoinId ||
               itemId == MarketCoinId;
    }

    /// <summary>
    /// A null inventory counts as zero. Otherwise the counts of both coin ids are added together.
    /// </summary>
    private static int GetCoinCount(SharedInventoryModel? inventory)
    {
        if (inventory == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var itemId in SpendableCoinIds)
        {
            count += inventory.GetItemCount(itemId);
        }

        return count;
    }

    /// <summary>
    /// A non-positive count succeeds without touching the inventory. Coins are spent greedily in
    /// SpendableCoinIds order, taking from the first slot holding each id until that id runs out.
    /// For example, a cost of 3 with 2 market coins and 5 traveler's coins takes 2 market coins,
    /// then 1 traveler's coin.
    /// </summary>
    private static bool TrySpendCoins(SharedInventoryModel? inventory, int count)
    {
        if (count <= 0)
        {
            return true;
        }

        if (GetCoinCount(inventory) < count)
        {
            return false;
        }

        var remaining = count;
        foreach (var itemId in SpendableCoinIds)
        {
            while (remaining > 0)
            {
                var slot = inventory!.FindFirstSlotIndexWithBaseId(itemId);
                if (slot.Item1 < 0)
                {
                    break;
                }

                // Limited to the slot's stack, so each expend stays within a single slot.
                var amount = Math.Min(remaining, slot.Item2.StackCount);
                if (!SimpleInventoryServerManager.TryExpendItem(
                        inventory.Id,
                        slot.Item1,
                        amount))
                {
                    return false;
                }

                remaining -= amount;
            }
        }

        return remaining <= 0;
    }

    /// <summary>
    /// Uses the same flags as GetTargets, so a kind that would not be listed is refused. Unknown
    /// kinds are refused too.
    /// </summary>
    private static bool IsTargetKindEnabled(WayhomeTargetKind kind)
    {
        return kind switch
        {
            WayhomeTargetKind.Home => ConfigManager.HomeTargetEnabled?.Value ?? false,
            WayhomeTargetKind.Altar => ConfigManager.AltarTargetEnabled?.Value ?? false,
            WayhomeTargetKind.Grave => ConfigManager.GraveTargetEnabled?.Value ?? false,
            WayhomeTargetKind.Tent => ConfigManager.TentTargetEnabled?.Value ?? false,
            WayhomeTargetKind.Player => ConfigManager.PlayerTargetEnabled?.Value ?? false,
            _ => false
        };
    }

    private static bool CanUseAnyTownAndTentTargets()
    {
        return ConfigManager.AnyTownAndTentTargetEnabled?.Value ?? false;
    }

    /// <summary>
    /// A null entity compares null with TentBaseId, which gives false.
    /// </summary>
    private static bool IsTentEntity(ServerEntityModel? entity)
    {
        return entity?.BaseId == TentBaseId;
    }

    /// <summary>
    /// Excludes the asking player, dead targets and players without a character.
    /// </summary>
    private static bool CanTeleportToPlayer(
        ServerJoinedPlayerModel? player,
        ServerJoinedPlayerModel? target)
    {
        return player != null &&
               target?.CharacterModel?.Character != null &&
               !target.Dead &&
               target.CharacterModel.Character.EntityId !=
               player.CharacterModel.Character.EntityId;
    }

    /// <summary>
    /// Restrictions are checked in the order dead, carrying, dungeon, combat, and the first one
    /// that applies sets the key. Each restriction is lifted only when its Allow config is
    /// explicitly true, so a missing entry keeps it.
    /// </summary>
    private static bool CanTeleportNow(
        ServerJoinedPlayerModel? player,
        out string failKey)
    {
        failKey = null!;
        if (player == null)
        {
            failKey = "status.teleport.failed";
            return false;
        }

        if (
            player.Dead &&
            ConfigManager.AllowTeleportWhileDead?.Value != true
        )
        {
            failKey = "status.restricted_dead";
            return false;
        }

        if (
            player.Entity?.CarriedId != null &&
            ConfigManager.AllowTeleportWhileCarrying?.Value != true
        )
        {
            failKey = "status.restricted_carrying";
            return false;
        }

        if (
            IsInDungeon(player) &&
            ConfigManager.AllowTeleportInDungeon?.Value != true
        )
        {
            failKey = "status.restricted_dungeon";
            return false;
        }

        if (
            IsInCombat(player) &&
            ConfigManager.AllowTeleportInCombat?.Value != true
        )
        {
            failKey = "status.restricted_combat";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Counts as a dungeon when the current world is Town-typed with a Dungeon interior. An unknown
    /// world is not a dungeon.
    /// </summary>
    private static bool IsInDungeon(ServerJoinedPlayerModel? player)
    {
        var worldId = player?.CharacterModel?.Character?.WorldId;
        return worldId.HasValue &&
               ServerGameState.Worlds.TryGetValue(worldId.Value, out var world) &&
               world.Type == WorldModel.WorldType.Town &&
               world.Interior == WorldModel.InteriorType.Dungeon;
    }

    /// <summary>
    /// The player is in combat when any non-removed entity with the Ai component has this player's
    /// entity as its aggro target. Every entity is scanned on each call.
    /// </summary>
    private static bool IsInCombat(ServerJoinedPlayerModel? player)
    {
        var entity = player?.Entity;
        if (entity == null)
        {
            return false;
        }

        foreach (var candidate in ServerGameState.Entities.Values)
        {
            var wrapper = candidate?.EntityWrapper;
            if (wrapper == null ||
                wrapper.Removed ||
                !wrapper.Mask.HasFlags(Shared.Entity.Components.Component.Ai) ||
                wrapper.TargetOfAggro?.Id != entity.Id)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns early when nothing is carried. Otherwise it detaches the carried entity and syncs
    /// the change to all clients.
    /// </summary>
    private static void DetachCarriedEntity(ServerJoinedPlayerModel? player)
    {
        if (player?.EntityModel?.CarriedEntityId is null)
        {
            return;
        }

        EntityServerManager.Detach(
            player.EntityModel,
            null,
            SyncStrategy.SendToAll,
            true);
    }

    /// <summary>
    /// A target that no longer resolves gets a cost of 1.
    /// </summary>
    private static void ApplyTargetCosts(
        ServerJoinedPlayerModel player,
        List<WayhomeTargetInfo> targets)
    {
        foreach (var target in targets)
        {
            target.CoinCost = TryResolveTarget(
                player,
                target.Kind,
                target.TargetId,
                out var worldId,
                out var position)
                ? GetCoinCost(player, worldId, position)
                : 1;
        }
    }

    /// <summary>
    /// The cost is 1 when distance cost is off or the distance is 0. Otherwise it is 1 +
    /// floor(tiles / TilesPerExtraCoin), clamped between 1 and MaxDistanceCostCoins. For example,
    /// 250 tiles at 100 tiles per coin gives 3, or 2 if the maximum is 2. MaxDistanceCostCoins must
    /// be at least 1, because Math.Clamp throws when max is below min.
    /// </summary>
    private static int GetCoinCost(
        ServerJoinedPlayerModel? player,
        Guid worldId,
        Vector3 position)
    {
        if (ConfigManager.DistanceCostEnabled?.Value != true)
        {
            return 1;
        }

        var distanceTiles = GetDistanceTiles(player, worldId, position);
        if (distanceTiles <= 0f)
        {
            return 1;
        }

        var extraCoins = (int)Math.Floor(
            distanceTiles / ConfigManager.TilesPerExtraCoin);
        return Math.Clamp(
            1 + extraCoins,
            1,
            ConfigManager.MaxDistanceCostCoins);
    }

    /// <summary>
    /// Both ends are first mapped to outside positions, so an interior counts as the location of
    /// its building. Different outside worlds or an unresolvable end give 0. Distance in units is
    /// divided by 16 to get tiles, so 800 units is 50 tiles.
    /// </summary>
    private static float GetDistanceTiles(
        ServerJoinedPlayerModel? player,
        Guid worldId,
        Vector3 position)
    {
        var playerWorldId = player?.CharacterModel?.Character?.WorldId ?? Guid.Empty;
        var playerPosition = player?.CharacterModel?.Character?.Position ?? Vector3.Zero;
        if (
            !TryGetOutsidePosition(
                playerWorldId,
                playerPosition,
                out var playerOutsideWorldId,
                out var playerOutsidePosition)
        )
        {
            return 0f;
        }

        if (
            !TryGetOutsidePosition(
                worldId,
                position,
                out var targetOutsideWorldId,
                out var targetOutsidePosition)
        )
        {
            return 0f;
        }

        if (playerOutsideWorldId != targetOutsideWorldId)
        {
            return 0f;
        }

        return Vector2.Distance(
            playerOutsidePosition.ToVector2(),
            targetOutsidePosition.ToVector2()) / 16f;
    }

    /// <summary>
    /// A non-Town world returns the input unchanged. A Town-typed world is mapped to its building's
    /// exterior centre, and fails if it has no building. An unknown world fails.
    /// </summary>
    private static bool TryGetOutsidePosition(
        Guid worldId,
        Vector3 position,
        out Guid outsideWorldId,
        out Vector3 outsidePosition)
    {
        outsideWorldId = worldId;
        outsidePosition = position;
        if (!ServerGameState.Worlds.TryGetValue(worldId, out var world))
        {
            return false;
        }

        if (world.Type != WorldModel.WorldType.Town)
        {
            return true;
        }

        return world.BuildingId.HasValue &&
               ServerGameState.TryGetBuilding(world.BuildingId.Value, out var building) &&
               TryResolveBuildingOutside(
                   building,
                   out outsideWorldId,
                   out outsidePosition,
                   bottomCenter: false);
    }

    /// <summary>
    /// Used as the default switch arm, so the out parameters are always assigned.
    /// </summary>
    private static bool Invalid(out Guid worldId, out Vector3 position)
    {
        worldId = Guid.Empty;
        position = default;
        return false;
    }

    /// <summary>
    /// A blank name falls back to the localized unknown-player text.
    /// </summary>
    private static string GetPlayerName(ServerJoinedPlayerModel? player)
    {
        var name = player?.CharacterModel?.Character?.Name;
        return string.IsNullOrWhiteSpace(name) ? Text("target.player_unknown") : name;
    }

    /// <summary>
    /// Includes the owner's name when the owner_character_id parameter parses and a name is found.
    /// Otherwise uses the generic tent text.
    /// </summary>
    private static string GetTentTargetName(ServerEntityModel? tent)
    {
        return tent?.Parameters != null &&
               tent.Parameters.TryGetValue("owner_character_id", out var ownerId) &&
               Guid.TryParse(ownerId, out var ownerCharacterId) &&
               TryGetCharacterName(ownerCharacterId, out var ownerName)
            ? string.Format(Text("target.tent_owner"), ownerName)
            : Text("target.tent");
    }

    /// <summary>
    /// Checks stored player characters first, then the live names of joined players, and skips
    /// blank names in both.
    /// </summary>
    private static bool TryGetCharacterName(Guid characterId, out string name)
    {
        if (
            ServerGameState.PlayerCharacters.TryGetValue(
                characterId,
                out var character) &&
            !string.IsNullOrWhiteSpace(character.Character?.Name)
        )
        {
            name = character.Character.Name;
            return true;
        }

        foreach (var player in PlayerServerService.JoinedPlayers.Values)
        {
            if (
                player.CharacterModel?.Character?.EntityId != characterId ||
                string.IsNullOrWhiteSpace(player.CharacterModel.Character.Name)
            )
            {
                continue;
            }

            name = player.CharacterModel.Character.Name;
            return true;
        }

        name = null!;
        return false;
    }

    /// <summary>
    /// A grave with no parameters or no character_id counts as the player's. Otherwise the value
    /// must parse to this character's id.
    /// </summary>
    private static bool GraveBelongsToPlayer(ServerEntityModel grave, Guid characterId)
    {
        return grave.Parameters == null ||
               !grave.Parameters.TryGetValue("character_id", out var ownerId) ||
               (Guid.TryParse(ownerId, out var parsedCharacterId) &&
                parsedCharacterId == characterId);
    }

    /// <summary>
    /// Public check that is true only when the feature is active and the character's joined player
    /// still has cooldown left.
    /// </summary>
    public static bool IsTeleportHomeOnCooldown(ServerPlayerCharacter? character)
    {
        return ConfigManager.Active &&
               character != null &&
               PlayerServerService.JoinedPlayers.TryGetValue(
                   character.PlayerId,
                   out var joinedPlayer) &&
               GetCooldownRemaining(joinedPlayer) > 0f;
    }

    /// <summary>
    /// Public entry that starts a cooldown from a character. Does nothing when the feature is
    /// inactive or the player has not joined.
    /// </summary>
    public static void SetCooldown(ServerPlayerCharacter? character)
    {
        if (
            !ConfigManager.Active ||
            character == null ||
            !PlayerServerService.JoinedPlayers.TryGetValue(
                character.PlayerId,
                out var player))
        {
            return;
        }

        SetCooldown(player);
    }

    /// <summary>
    /// Does not check Active itself. A cooldown of zero or less clears the entry, so the player is
    /// ready at once. Otherwise next-ready becomes now plus cooldown, so now 1200 with cooldown 60
    /// gives 1260.
    /// </summary>
    private static void SetCooldown(ServerJoinedPlayerModel? player)
    {
        var cooldown = ConfigManager.CooldownSeconds;
        if (cooldown <= 0f)
        {
            NextReadyTimeByCharacter.Remove(player!.CharacterModel.Character.EntityId);
            return;
        }

        NextReadyTimeByCharacter[player!.CharacterModel.Character.EntityId] =
            ServerGameState.GetWorldPlayTimeSeconds() + cooldown;
    }

    /// <summary>
    /// Sends only to the requesting peer.
    /// </summary>
    private static void SendResult(EventBusArgs args, string key, string messageKey)
    {
        BaseServer.Instance.SendHostMessage(
            key,
            new WayhomeResultMessage { MessageKey = messageKey },
            args.Peer);
    }

    private static string Text(string key)
    {
        return I18n.L.Text(key);
    }

    /// <summary>
    /// Falls back to the generic town-core text when the name is blank or starts with '&lt;'.
    /// </summary>
    private static string GetTownTargetName(ServerTownModel? town)
    {
        var name = town?.Model?.GetLocalizedName();
        return string.IsNullOrWhiteSpace(name) || name.StartsWith('<')
            ? Text("target.town_core")
            : name;
    }
}
