// Stand-in for the game's shared data and models (Shared.*, CandideCreator.Shared.*): item, shop and
// construction data maps, item and inventory models, towns, buildings, text and helpers, as the
// client and the server both use them.
using Microsoft.Xna.Framework;
using Shared.Models.Construction;
using Shared.Models.Items;
using Shared.Models.Shops;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Shared
{
    public static class EntityIds
    {
        public static readonly Guid PlayerGrave = Guid.Parse("0f3c5be1-6d0e-4a51-9d0c-2b7e61c4a8d3");
    }
}

namespace Shared.Data
{
    public static class ItemDataBase
    {
        public static Dictionary<string, ItemData> DataMap { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddItems(List<ItemData> itemDataList)
        {
            foreach (var item in itemDataList)
                DataMap[item.Id] = item;
        }
    }

    public static class ShopDataBase
    {
        public static Dictionary<string, Shop> ShopDataMap { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddData(List<Shop> shops)
        {
            foreach (var shop in shops)
                ShopDataMap[shop.Id] = shop;
        }
    }

    public static class ConstructionDataBase
    {
        public static Dictionary<string, ConstructionData> DataMap { get; } = new();

        public static ConstructionData? GetConstructionOrNull(string id)
            => DataMap.GetValueOrDefault(id);
    }
}

namespace Shared.Models.Construction
{
    public sealed class ConstructionData
    {
        public string Id { get; set; } = string.Empty;
        public int UpgradeLevel { get; set; }
    }

    /// <summary>
    /// A placed building; its tile bounds are in tiles.
    /// </summary>
    public sealed class BuildingInstanceModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string BuildingTypeId { get; set; } = string.Empty;
        public string ConstructionId { get; set; } = string.Empty;
        public Guid ExteriorWorldId { get; set; }
        public Rectangle TileBounds { get; set; }
        public Guid? TownId { get; set; }
        public Dictionary<string, string>? Parameters { get; set; }
        public Guid? StorageInventoryId { get; set; }
    }

    public sealed class TownModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public Guid TownCoreId { get; set; }
        public List<Guid> BuildingIds { get; set; } = new();

        public string GetLocalizedName() => Name;
    }
}

namespace Shared.Models.Items
{
    public sealed class ItemData
    {
        public string Id { get; set; } = string.Empty;
        public string? Icon { get; set; }
        public int MaxStackSize { get; set; }
        public int Tier { get; set; }
        public TradableItem? Tradable { get; set; }
        public ItemWorshipData? Worship { get; set; }
        public UsableItem? Usable { get; set; }
    }

    public sealed class TradableItem
    {
        public ulong Price { get; set; }
    }

    public sealed class ItemWorshipData
    {
        public string AssociatedGodId { get; set; } = string.Empty;
    }

    public sealed class UsableItem
    {
        public enum UsableType
        {
            None
        }

        public string SpellId { get; set; } = string.Empty;
        public UsableType Type { get; set; }
        public int UsesMax { get; set; }
        public float Cooldown { get; set; }
    }

    public sealed class ItemInstanceModel
    {
        public string BaseDataId { get; set; } = string.Empty;
        public int StackCount { get; set; }
    }

    /// <summary>
    /// Slots hold an item stack or null when empty.
    /// </summary>
    public sealed class SharedInventoryModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public List<ItemInstanceModel?> Slots { get; set; } = new();

        public int GetItemCount(string baseId)
        {
            var count = 0;
            foreach (var slot in Slots)
                count += slot?.BaseDataId == baseId ? slot.StackCount : 0;
            return count;
        }

        public (int, ItemInstanceModel) FindFirstSlotIndexWithBaseId(string baseId)
        {
            var index = Slots.FindIndex(slot => slot?.BaseDataId == baseId);
            return (index, index < 0 ? null! : Slots[index]!);
        }
    }
}

namespace Shared.Models.Shops
{
    public sealed class Shop
    {
        public string Id { get; set; } = string.Empty;
        public List<string> ItemIds { get; set; } = new();
        public int MerchantLevel { get; set; }
    }
}

namespace Shared.Models.Texts
{
    public enum ChatMessageType
    {
        Player,
        Server
    }
}

namespace Shared.Text
{
    public static class LocalizationManager
    {
        public static string CurrentLocale { get; private set; } = "en";

        /// <summary>
        /// The game's text table, where item names and descriptions are read.
        /// </summary>
        public static Dictionary<string, string> Texts { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetLocalization(string locale)
        {
            CurrentLocale = locale;
        }
    }
}

namespace Shared.Helpers
{
    public sealed class WorldFlags : HashSet<string>
    {
        public bool HasFlag(string flag) => Contains(flag);
    }

    public static class WorldFlagsHelper
    {
        public static bool HasFlag(WorldFlags flags, string flag) => flags.HasFlag(flag);
    }
}

namespace Shared.Entity.Components
{
    [Flags]
    public enum Component
    {
        None = 0,
        Ai = 1
    }

    public static class ComponentExtensions
    {
        public static bool HasFlags(this Component mask, Component flags) => (mask & flags) == flags;
    }
}

namespace Shared.Combat.Spells
{
    public enum CanCastSpellResult
    {
        Success,
        Cooldown
    }
}

namespace Shared.Combat.Spells.Parameters
{
    public sealed class ScriptedSpellArgs
    {
        public string Script { get; set; } = string.Empty;
    }
}

namespace Shared.Combat.Spells.Casting
{
    public sealed class SpellCastingContext
    {
        public object? SpellTypeArgs { get; set; }
        public Guid? Target { get; set; }
    }

    public sealed class CastSpellArgs;
}

namespace Shared.Combat.Projectiles
{
    public sealed class ProjectileSystem;
}

namespace CandideCreator.Shared.Helpers
{
    public static class VectorExtensions
    {
        public static Vector3 ToVector3Xy(this Vector2 vector) => new(vector.X, vector.Y, 0f);
        public static Vector2 ToVector2(this Vector3 vector) => new(vector.X, vector.Y);
    }
}

namespace CandideCreator.Shared.Graphics
{
    public enum IconFlag
    {
        None,
        MonoFilter
    }
}
