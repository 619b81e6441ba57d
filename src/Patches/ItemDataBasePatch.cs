/*
 * Sets up the coin items. After ItemDataBase.AddItems, the traveler's coin gets its use cooldown
 * from config, whether it arrives in the added list or is already in DataMap. RegisterMarketCoin
 * registers the market coin through the content framework with localized text, an icon, a stack
 * size, a price and a teleport-home spell. Other patches and the plugin call it again when the
 * language or market settings change.
 */
using HarmonyLib;
using RomesteadContentFramework.Api;
using Shared.Data;
using Shared.Models.Items;
using System.Collections.Generic;
using WayhomeCoins.Configuration;
using WayhomeCoins.Features;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(ItemDataBase), nameof(ItemDataBase.AddItems))]
internal static class ItemDataBasePatch
{
    private static void Postfix(List<ItemData> itemDataList)
    {
        ApplyCooldown(itemDataList);

        // The DataMap entry is patched as well, which covers a coin that was not part of this
        // batch.
        if (ItemDataBase.DataMap.TryGetValue(WayhomeServer.TravelersCoinId, out var item))
            ApplyCooldown(item);
    }

    public static void RegisterMarketCoin()
    {
        RomesteadContent.Items.Register(
            WayhomeServer.MarketCoinId,
            I18n.L.Text(I18n.MarketCoinNameKey),
            I18n.L.Text(I18n.MarketCoinDescriptionKey),
            item =>
            {
                item.Icon = "sell";
                // Config values are read each time this runs, so registering again applies changed
                // settings.
                item.MaxStackSize = ConfigManager.MarketStackSize;
                item.Tier = 1;
                item.Tradable = new TradableItem
                {
                    Price = ConfigManager.MarketPrice
                };
                item.Worship = new ItemWorshipData
                {
                    AssociatedGodId = string.Empty
                };
                item.Usable = new UsableItem
                {
                    SpellId = "item:teleport_home:start",
                    Type = UsableItem.UsableType.None,
                    UsesMax = 1,
                    Cooldown = ConfigManager.CooldownSeconds
                };
            });
    }

    /// <summary>
    /// A null list and null entries are skipped; only entries whose Id matches the traveler's coin
    /// are changed.
    /// </summary>
    private static void ApplyCooldown(IEnumerable<ItemData>? items)
    {
        if (items == null)
            return;

        foreach (var item in items)
        {
            if (item?.Id == WayhomeServer.TravelersCoinId)
                ApplyCooldown(item);
        }
    }

    /// <summary>
    /// An item without a Usable part is left unchanged.
    /// </summary>
    private static void ApplyCooldown(ItemData item)
    {
        if (item?.Usable != null)
            item.Usable.Cooldown = ConfigManager.CooldownSeconds;
    }
}
