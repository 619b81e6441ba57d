/*
 * Adds a server-side cooldown to the teleport-home scripted spell. The CanCast prefix returns
 * Cooldown while the casting player's cooldown is running, and the DoCast postfix starts the
 * cooldown after a cast. Both rely on IsTeleportHome, which matches the spell by its script name
 * and resolves the target to a player character.
 */
using CandideServer.Models.Player;
using CandideServer.Models.Spells;
using CandideServer.ServerManagers;
using CandideServer.ServerServices;
using HarmonyLib;
using Shared.Combat.Projectiles;
using Shared.Combat.Spells;
using Shared.Combat.Spells.Casting;
using Shared.Combat.Spells.Parameters;
using Shared.Helpers;
using Shared.Models.Items;
using WayhomeCoins.Configuration;
using WayhomeCoins.Features;

namespace WayhomeCoins.Patches;

[HarmonyPatch(typeof(ServerScriptedSpell))]
internal static class ServerScriptedSpellPatch
{
    [HarmonyPatch(nameof(ServerScriptedSpell.CanCast))]
    [HarmonyPrefix]
    private static bool CanCastPrefix(ServerSpellCastingContext context, ref CanCastSpellResult __result)
    {
        if (!IsTeleportHome(context.Context, out var player))
            return true;

        // If the mod is inactive or the player is not on cooldown, the game's own CanCast decides.
        if (!ConfigManager.Active || !WayhomeServer.IsTeleportHomeOnCooldown(player))
            return true;

        __result = CanCastSpellResult.Cooldown;
        return false;
    }

    [HarmonyPatch(nameof(ServerScriptedSpell.DoCast))]
    [HarmonyPostfix]
    private static void DoCastPostfix(ProjectileSystem projectileSystem, ServerSpellCastingContext context, CastSpellArgs castSpellArgs)
    {
        // The cooldown is set after every teleport-home cast, whether or not the mod is active.
        if (IsTeleportHome(context.Context, out var player))
            WayhomeServer.SetCooldown(player);
    }

    private static bool IsTeleportHome(SpellCastingContext context, out ServerPlayerCharacter? player)
    {
        player = null;

        if (context.SpellTypeArgs is not ScriptedSpellArgs { Script: "player-teleport-home" })
            return false;

        // Fails when the context has no target or the target cannot be resolved to a player
        // character.
        return context.Target is { } target && CandideServer.ServerGameState.TryGetPlayerCharacter(target, ref player);
    }
}
