// Stand-in for the game server (CandideServer.*): its state in plain collections that a host fills,
// a play clock the host advances, and the managers whose effects the mod relies on.
using CandideServer.Entities;
using CandideServer.MessageModels;
using CandideServer.Models.Player;
using CandideServer.Models.Town;
using CandideServer.Models.Worlds;
using CandideServer.SimulationModels;
using CandideServer.SyncStrategies;
using Microsoft.Xna.Framework;
using Shared.Combat.Projectiles;
using Shared.Combat.Spells;
using Shared.Combat.Spells.Casting;
using Shared.Entity.Components;
using Shared.Helpers;
using Shared.Models.Construction;
using Shared.Models.Items;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CandideServer
{
    public static class ServerGameState
    {
        public static Dictionary<Guid, ServerTownModel> Towns { get; } = new();
        public static Dictionary<Guid, BuildingSimulationModel> Buildings { get; } = new();
        public static Dictionary<Guid, WorldModel> Worlds { get; } = new();
        public static Dictionary<Guid, ServerEntityModel> Entities { get; } = new();
        public static Dictionary<Guid, ServerPlayerCharacter> PlayerCharacters { get; } = new();
        public static Dictionary<Guid, SharedInventoryModel> Inventories { get; } = new();
        public static WorldFlags WorldFlags { get; } = new();

        /// <summary>
        /// The world's play clock; the host advances it.
        /// </summary>
        public static double PlayTimeSeconds { get; set; }

        public static double GetWorldPlayTimeSeconds() => PlayTimeSeconds;

        public static bool TryGetBuilding(Guid id, out BuildingSimulationModel building)
            => Buildings.TryGetValue(id, out building!);

        public static bool TryGetTown(Guid id, out ServerTownModel? town)
            => Towns.TryGetValue(id, out town);

        public static bool TryGetInventory(Guid id, out SharedInventoryModel inventory)
            => Inventories.TryGetValue(id, out inventory!);

        public static bool TryGetServerEntity(Guid id, out ServerEntityModel entity, string caller)
            => Entities.TryGetValue(id, out entity!);

        /// <summary>
        /// Player characters are keyed by their character entity id.
        /// </summary>
        public static bool TryGetPlayerCharacter(Guid entityId, ref ServerPlayerCharacter? character)
            => PlayerCharacters.TryGetValue(entityId, out character);
    }
}

namespace CandideServer.Entities
{
    public sealed class ServerEntityModel
    {
        public ServerEntityModel() => EntityWrapper = new EntityWrapper(this);

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid BaseId { get; set; }
        public Guid WorldId { get; set; }
        public Vector3 Position { get; set; }
        public Dictionary<string, string>? Parameters { get; set; }
        public Guid? CarriedEntityId { get; set; }
        public EntityWrapper EntityWrapper { get; }
    }

    /// <summary>
    /// The simulation's view of an entity, reading id and carried entity from its model.
    /// </summary>
    public sealed class EntityWrapper(ServerEntityModel model)
    {
        public Guid Id => model.Id;
        public Guid? CarriedId => model.CarriedEntityId;
        public bool Removed { get; set; }
        public Component Mask { get; set; }
        public EntityWrapper? TargetOfAggro { get; set; }
    }
}

namespace CandideServer.Models.Worlds
{
    public sealed class WorldModel
    {
        public enum WorldType
        {
            Overworld,
            Town
        }

        public enum InteriorType
        {
            None,
            Interior,
            Dungeon
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public WorldType Type { get; set; }
        public InteriorType Interior { get; set; }
        public Guid? ParentWorldId { get; set; }
        public Guid? BuildingId { get; set; }
    }
}

namespace CandideServer.Models.Town
{
    public sealed class ServerTownModel
    {
        public TownModel Model { get; set; } = new();
    }
}

namespace CandideServer.SimulationModels
{
    public sealed class BuildingSimulationModel
    {
        public BuildingInstanceModel InstanceModel { get; set; } = new();
    }
}

namespace CandideServer.Models.Player
{
    public sealed class PlayerCharacterModel
    {
        public Guid EntityId { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public Guid WorldId { get; set; }
        public Vector3 Position { get; set; }
        public CharacterInventoryModel CharacterInventoryModel { get; set; } = new();
    }

    public sealed class CharacterInventoryModel
    {
        public Guid InventoryId { get; set; }
    }

    public sealed class ServerPlayerCharacter
    {
        public Guid PlayerId { get; set; } = Guid.NewGuid();
        public PlayerCharacterModel Character { get; set; } = new();
        public Guid SpawnWorldId { get; set; }
        public Vector2? SpawnPosition { get; set; }
        public Guid? SpawnPointEntityId { get; set; }
    }

    public sealed class ServerJoinedPlayerModel
    {
        public NetworkPeer Peer { get; set; } = null!;
        public ServerPlayerCharacter CharacterModel { get; set; } = new();
        public ServerEntityModel? EntityModel { get; set; }
        public EntityWrapper? Entity => EntityModel?.EntityWrapper;
        public bool Dead { get; set; }
        public Guid? LastGraveId { get; set; }
    }
}

namespace CandideServer.SyncStrategies
{
    public enum SyncStrategy
    {
        SendToAll
    }
}

namespace CandideServer.ServerServices
{
    public static class PlayerServerService
    {
        /// <summary>
        /// Joined players keyed by their player id.
        /// </summary>
        public static Dictionary<Guid, ServerJoinedPlayerModel> JoinedPlayers { get; } = new();

        /// <summary>
        /// A player joins with its inventory: its entity, character and inventory enter the server's state.
        /// </summary>
        public static void Join(ServerJoinedPlayerModel player, SharedInventoryModel inventory)
        {
            var character = player.CharacterModel.Character;
            character.CharacterInventoryModel.InventoryId = inventory.Id;
            ServerGameState.Inventories[inventory.Id] = inventory;
            if (player.EntityModel != null)
                ServerGameState.Entities[player.EntityModel.Id] = player.EntityModel;
            ServerGameState.PlayerCharacters[character.EntityId] = player.CharacterModel;
            JoinedPlayers[player.CharacterModel.PlayerId] = player;
        }

        public static (ServerPlayerCharacter, ServerJoinedPlayerModel)? GetPlayerInfoFromPeerId(int peerId)
        {
            foreach (var player in JoinedPlayers.Values)
            {
                if (player.Peer?.Id == peerId)
                    return (player.CharacterModel, player);
            }

            return null;
        }
    }
}

namespace CandideServer.ServerManagers
{
    public static class PlayerServerManager
    {
        public static void MovePlayerCharacter(ServerJoinedPlayerModel player, Vector3 position, Guid worldId, bool sync)
        {
            player.CharacterModel.Character.WorldId = worldId;
            player.CharacterModel.Character.Position = position;
            if (player.EntityModel == null)
                return;
            player.EntityModel.WorldId = worldId;
            player.EntityModel.Position = position;
        }
    }

    public static class PlayerCharacterServerManager
    {
        public static (Guid, Vector2) GetCharacterSpawn(ServerPlayerCharacter character)
            => (character.SpawnWorldId, character.SpawnPosition ?? Vector2.Zero);
    }

    public static class SimpleInventoryServerManager
    {
        /// <summary>
        /// Takes the amount from the slot; a slot left with nothing becomes empty.
        /// </summary>
        public static bool TryExpendItem(Guid inventoryId, int slotIndex, int amount)
        {
            if (!ServerGameState.TryGetInventory(inventoryId, out var inventory)
                || slotIndex < 0 || slotIndex >= inventory.Slots.Count
                || inventory.Slots[slotIndex] is not { } item || item.StackCount < amount)
                return false;

            item.StackCount -= amount;
            if (item.StackCount == 0)
                inventory.Slots[slotIndex] = null;
            return true;
        }
    }

    public static class EntityServerManager
    {
        public static void Detach(ServerEntityModel carrier, Vector3? dropPosition, SyncStrategy syncStrategy, bool sync)
        {
            carrier.CarriedEntityId = null;
        }
    }

    public static class OfferingsServerManager
    {
        /// <summary>
        /// Hands the altar's storage to its god: the storage is emptied.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryHandInOffering(Guid altarBuildingId, Guid? characterEntityId)
        {
            if (!ServerGameState.TryGetBuilding(altarBuildingId, out var altar)
                || altar.InstanceModel.StorageInventoryId is not { } inventoryId
                || !ServerGameState.TryGetInventory(inventoryId, out var storage))
                return false;

            storage.Slots.Clear();
            return true;
        }
    }
}

namespace CandideServer.Models.Spells
{
    public sealed class ServerSpellCastingContext
    {
        public SpellCastingContext Context { get; set; } = new();
    }

    public class ServerScriptedSpell
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CanCastSpellResult CanCast(ServerSpellCastingContext context) => CanCastSpellResult.Success;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoCast(ProjectileSystem projectileSystem, ServerSpellCastingContext context, CastSpellArgs castSpellArgs)
        {
        }
    }
}

namespace CandideServer.Toolkit
{
    public static class TileBoundsHelper
    {
        private const float TileSize = 16f;

        /// <summary>
        /// The centre of the bounds, in pixels.
        /// </summary>
        public static Vector2 GetCenteredPositionFromTileBounds(Rectangle tileBounds)
            => new((tileBounds.X + tileBounds.Width / 2f) * TileSize, (tileBounds.Y + tileBounds.Height / 2f) * TileSize);
    }
}
