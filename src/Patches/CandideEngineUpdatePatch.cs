/*
 * Polls the client's hotkeys once after each CandideEngine.Update call.
 */
using Candide;
using HarmonyLib;
using WayhomeCoins.Features;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(CandideEngine), nameof(CandideEngine.Update))]
internal static class CandideEngineUpdatePatch
{
    private static void Postfix()
    {
        WayhomeClient.UpdateHotkeys();
    }
}
