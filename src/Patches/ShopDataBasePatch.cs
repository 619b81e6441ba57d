/*
 * Keeps the market shop entry in ShopDataMap in line with config. This runs after shop data is
 * added and whenever RefreshMarketShop is called. The entry is removed if the mod is inactive or
 * market sales are off; otherwise it is replaced with a shop that sells only the market coin.
 */
using HarmonyLib;
using Shared.Data;
using Shared.Models.Shops;
using System.Collections.Generic;
using WayhomeCoins.Configuration;
using WayhomeCoins.Features;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(ShopDataBase), nameof(ShopDataBase.AddData))]
internal static class ShopDataBasePatch
{
    private static void Postfix(List<Shop> shops)
    {
        EnsureMarketShopRegistered();
    }

    public static void EnsureMarketShopRegistered()
    {
        // A null MarketSalesEnabled setting counts as disabled.
        if (!ConfigManager.Active || ConfigManager.MarketSalesEnabled?.Value != true)
        {
            ShopDataBase.ShopDataMap.Remove(WayhomeServer.MarketShopId);
            return;
        }

        // Assigning by key overwrites any earlier entry, so repeated calls apply a changed
        // merchant level without creating duplicates.
        ShopDataBase.ShopDataMap[WayhomeServer.MarketShopId] = new Shop
        {
            Id = WayhomeServer.MarketShopId,
            ItemIds = [WayhomeServer.MarketCoinId],
            MerchantLevel = ConfigManager.MerchantLevel
        };
    }

    public static void RefreshMarketShop()
    {
        EnsureMarketShopRegistered();
    }
}
