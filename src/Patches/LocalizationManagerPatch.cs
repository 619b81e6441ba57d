/*
 * Registers the market coin again after each localization change, ordered after the content
 * framework's patch, so its name and description pick up the current language.
 */
using HarmonyLib;
using Shared.Text;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(LocalizationManager), nameof(LocalizationManager.SetLocalization))]
[HarmonyAfter("IxtaVex.Romestead.RomesteadContentFramework")]
internal static class LocalizationManagerPatch
{
    private static void Postfix()
    {
        ItemDataBasePatch.RegisterMarketCoin();
    }
}
