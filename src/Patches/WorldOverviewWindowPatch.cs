/*
 * Gives the world overview map a Wayhome shortcut: when TryOpenMapShortcut handles a click, the
 * window's own click handling is skipped.
 */
using Candide.CandideUI.WorldOverview;
using HarmonyLib;
using Microsoft.Xna.Framework;
using WayhomeCoins.Features;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(WorldOverviewWindow), nameof(WorldOverviewWindow.CursorClickOnMap), typeof(Vector2))]
internal static class WorldOverviewWindowPatch
{
    private static bool Prefix(WorldOverviewWindow __instance, Vector2 tilePosition, ref bool __result)
    {
        if (!WayhomeClient.TryOpenMapShortcut(tilePosition, __instance))
            return true;

        // CursorClickOnMap returns false to its caller, and returning false from the prefix skips
        // the original.
        __result = false;
        return false;
    }
}
