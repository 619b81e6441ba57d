/*
 * Blocks offerings at an altar whose storage inventory holds any market coin. The prefix finds the
 * altar building and its inventory. If either is missing, or the inventory has no market coin, the
 * original runs; otherwise it is skipped. The player with the given character entity id is then
 * sent a TeleportFailed event carrying a status key that explains the block.
 */
using CandideServer.Models.Player;
using CandideServer.ServerManagers;
using CandideServer.ServerServices;
using CandideServer.Server;
using HarmonyLib;
using Shared.Models.Items;
using WayhomeCoins.Features;
using WayhomeCoins.Networking;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(OfferingsServerManager), nameof(OfferingsServerManager.TryHandInOffering), [typeof(System.Guid), typeof(System.Guid?)])]
internal static class OfferingsServerManagerPatch
{
    private static bool Prefix(
        System.Guid altarBuildingId,
        System.Guid? characterEntityId)
    {
        if (!CandideServer.ServerGameState.TryGetBuilding(altarBuildingId, out var altar)
            || altar.InstanceModel.StorageInventoryId is not { } inventoryId)
            return true;

        if (!CandideServer.ServerGameState.TryGetInventory(inventoryId, out var inventory)
            || inventory.GetItemCount(WayhomeServer.MarketCoinId) <= 0)
            return true;

        // The message is best effort: if there is no character id or no matching player, the
        // offering is still blocked but nobody is told.
        SendBlockedMessage(characterEntityId);
        return false;
    }

    private static void SendBlockedMessage(System.Guid? characterEntityId)
    {
        if (characterEntityId == null || !TryGetPlayer(characterEntityId.Value, out var player))
            return;

        BaseServer.Instance.SendHostMessage(WayhomeEventKeys.TeleportFailed, new WayhomeResultMessage
        {
            MessageKey = "status.market_coin_not_offering"
        }, player!.Peer);
    }

    /// <summary>
    /// Scans the joined players and compares character entity ids; the first match wins, and null
    /// links along the chain are skipped.
    /// </summary>
    private static bool TryGetPlayer(System.Guid characterEntityId, out ServerJoinedPlayerModel? player)
    {
        foreach (var candidate in PlayerServerService.JoinedPlayers.Values)
        {
            if (candidate?.CharacterModel?.Character?.EntityId == characterEntityId)
            {
                player = candidate;
                return true;
            }
        }

        player = null;
        return false;
    }
}
