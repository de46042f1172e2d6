/*
 * Lets creature spawners and spawn areas act as if a player were near while they stand in anchored
 * zones with enemy spawns switched on. Harmony transpilers on CreatureSpawner.UpdateSpawner and
 * SpawnArea.UpdateSpawn pass their IL through Redirect. Redirect rewrites each call to the two
 * Player.IsPlayerInRange overloads and to ZNetScene.OutsideActiveArea so it calls the same-shaped
 * static methods of SpawnGates. Those methods first ask AnchorManager.SpawnsEnabledAt about the
 * point and otherwise defer to the vanilla check.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RemoteChunk
{
    /// <summary>
    /// Lets spawners run in anchored zones whose enemy spawns are switched on, as if a player were near,
    /// by swapping the game's player checks for ones that also ask about those zones.
    /// </summary>
    public static class SpawnGates
    {
        /// <summary>
        /// Resolved once by exact parameter types, so each overload is matched on its own.
        /// </summary>
        private static readonly MethodInfo PlayerInRange2 = AccessTools.Method(typeof(Player), "IsPlayerInRange", new[] { typeof(Vector3), typeof(float) });
        private static readonly MethodInfo PlayerInRange3 = AccessTools.Method(typeof(Player), "IsPlayerInRange", new[] { typeof(Vector3), typeof(float), typeof(float) });
        private static readonly MethodInfo OutsideArea = AccessTools.Method(typeof(ZNetScene), "OutsideActiveArea", new[] { typeof(Vector3) });

        /// <summary>
        /// Replaces the player-in-range and active-area calls in a spawner with the ones below.
        /// The checks keep their vanilla meaning, so with the switch off nothing changes.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Counts rewrites, so a patched method with no matching calls gets a warning instead
            // of silently doing nothing.
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo replacement = null;
                if (instruction.Calls(PlayerInRange2))
                {
                    replacement = AccessTools.Method(typeof(SpawnGates), "IsPlayerInRange", new[] { typeof(Vector3), typeof(float) });
                }
                else if (instruction.Calls(PlayerInRange3))
                {
                    replacement = AccessTools.Method(typeof(SpawnGates), "IsPlayerInRange", new[] { typeof(Vector3), typeof(float), typeof(float) });
                }
                else if (instruction.Calls(OutsideArea))
                {
                    replacement = AccessTools.Method(typeof(SpawnGates), "OutsideActiveArea");
                }
                if (replacement != null)
                {
                    // Call rather than Callvirt because the replacements are static. For
                    // OutsideActiveArea, the ZNetScene instance already on the stack becomes the
                    // first argument of the static method, which is why it takes the scene first.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced++;
                }
                yield return instruction;
            }
            // The check runs after the last instruction is yielded, when Harmony has consumed the
            // whole sequence.
            if (replaced == 0)
            {
                Plugin.Log.LogWarning("No player checks found in " + original.DeclaringType?.Name + "." + original.Name + "; enemy spawn switch won't affect it.");
            }
        }

        public static bool IsPlayerInRange(Vector3 point, float range)
        {
            // An OR keeps every vanilla "true": the switch can only add spawning, never stop it
            // near a real player.
            return AnchorManager.SpawnsEnabledAt(point) || Player.IsPlayerInRange(point, range);
        }

        public static bool IsPlayerInRange(Vector3 point, float range, float minNoise)
        {
            return AnchorManager.SpawnsEnabledAt(point) || Player.IsPlayerInRange(point, range, minNoise);
        }

        public static bool OutsideActiveArea(ZNetScene scene, Vector3 point)
        {
            // The negation and the AND mirror the range checks: a point in a spawn-enabled zone
            // never counts as outside, and elsewhere the vanilla answer stands.
            return !AnchorManager.SpawnsEnabledAt(point) && scene.OutsideActiveArea(point);
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    internal static class CreatureSpawnerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return SpawnGates.Redirect(instructions, original);
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
    internal static class SpawnAreaPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return SpawnGates.Redirect(instructions, original);
        }
    }
}
