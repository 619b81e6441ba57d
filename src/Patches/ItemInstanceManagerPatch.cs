/*
 * Takes over item use. When the mod is active, a client is running and the item is a Wayhome coin,
 * it opens the Wayhome menu and reports success; otherwise the game's TryUseItem runs as usual.
 */
using Candide.GameModels.Managers;
using Candide.Multiplayer.Network;
using HarmonyLib;
using Shared.Models.Items;
using WayhomeCoins.Configuration;
using WayhomeCoins.Features;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(ItemInstanceManager), nameof(ItemInstanceManager.TryUseItem))]
internal static class ItemInstanceManagerPatch
{
    private static bool Prefix(ItemInstanceModel item, ref bool __result)
    {
        if (!ConfigManager.Active || item == null
            || !WayhomeServer.IsWayhomeCoinId(item.BaseDataId)
            || !NetworkManager.ClientActive)
            return true;

        WayhomeClient.ShowMenu();
        // Setting __result to true reports success to the caller, and returning false skips the
        // original TryUseItem.
        __result = true;
        return false;
    }
}
