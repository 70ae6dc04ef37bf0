/*
 * Hooks the game so that Bash can swallow the local player's left-click attack (the prefix returns
 * false with a false result), and ticks the bash from Player.Update for the local player only.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldBash;

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class StartAttackPatch
{
    private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        if (!Bash.BlockVanillaAttack(__instance, secondaryAttack)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class PlayerUpdatePatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) Bash.Tick(__instance);
    }
}
