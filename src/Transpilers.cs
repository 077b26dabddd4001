/*
 * Rewrites the Coilhead's IL at patch time so that fixed constants read live values from Tuning.
 * Each transpiler copies the instructions into a list, turns matching constant loads into calls to
 * a Tuning getter (or, for chase speed, wraps each field load in one) and passes the count to
 * Report, which logs a warning when the count differs from the expected one.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection.Emit;

namespace EnhancedCoilhead
{
    // Transpilers that swap the game's hard-coded constants for tuning values.
    // Every patch checks that it replaced exactly the expected number of
    // constants, so if a game update ever changes a patched method the warning
    // shows up in the log instead of the mod silently stopping to work.
    internal static class IL
    {
        // Replaces every load of `target` with a call to Tuning.<getter>().
        public static int ReplaceFloat(List<CodeInstruction> code, float target, string getter)
        {
            // getter names a static Tuning method that is called in place of the constant, so its
            // result lands on the stack where the float would have been.
            var method = AccessTools.Method(typeof(Tuning), getter);
            int count = 0;
            foreach (var ci in code)
            {
                if (ci.opcode != OpCodes.Ldc_R4)
                    continue;
                if (ci.operand is not float f)
                    continue;
                // Matches within a tolerance of 0.0001 instead of using ==; a load of 4.5f matches
                // a target of 4.5, but 4.49f does not.
                if (System.Math.Abs(f - target) >= 0.0001f)
                    continue;
                // Changing the instruction in place keeps its labels and exception blocks, so
                // jumps to it still land on it.
                ci.opcode = OpCodes.Call;
                ci.operand = method;
                count++;
            }
            return count;
        }

        public static void Report(string where, string what, int found, int expected)
        {
            if (found != expected)
            {
                Plugin.Log.LogWarning($"[{where}] {what}: replaced {found}, expected {expected} (game updated?)");
            }
            else
            {
                Plugin.Log.LogInfo($"[{where}] {what}: ok");
            }
        }
    }

    [HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.DoAIInterval))]
    internal static class DoAIInterval_Patch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Each constant is expected exactly once; a second match would also be replaced and
            // then shows up as a warning.
            IL.Report("DoAIInterval", "wander speed 6f", IL.ReplaceFloat(code, 6f, nameof(Tuning.Wander)), 1);
            IL.Report("DoAIInterval", "notice range 30f", IL.ReplaceFloat(code, 30f, nameof(Tuning.Notice)), 1);
            IL.Report("DoAIInterval", "lose distance 40f", IL.ReplaceFloat(code, 40f, nameof(Tuning.LoseDistance)), 1);
            IL.Report("DoAIInterval", "lose time 4.5f", IL.ReplaceFloat(code, 4.5f, nameof(Tuning.LoseTime)), 1);
            return code;
        }
    }

    [HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.Update))]
    internal static class Update_Patch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);

            IL.Report("Update", "move time 9f",
                      IL.ReplaceFloat(code, 9f, nameof(Tuning.MoveTime)), 1);

            // The cooldown Update sets before the RPC arrives.
            IL.Report("Update", "cooldown 11f (pre-RPC)",
                      IL.ReplaceFloat(code, 11f, nameof(Tuning.Cooldown)), 1);

            // Every read of currentChaseSpeed is passed through Tuning.ChaseSpeed.
            var field = AccessTools.Field(typeof(SpringManAI), nameof(SpringManAI.currentChaseSpeed));
            var method = AccessTools.Method(typeof(Tuning), nameof(Tuning.ChaseSpeed));
            int count = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var ci = code[i];
                if (ci.opcode != OpCodes.Ldfld || ci.operand != (object)field)
                    continue;
                // The call sits right after the load: it takes the field value off the stack and
                // leaves its own result in its place, so each read in Update gets
                // Tuning.ChaseSpeed's value.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, method));
                // Steps over the inserted call.
                i++;
                count++;
            }
            // Two loads are expected; a third would also be wrapped and logged as a warning.
            IL.Report("Update", "currentChaseSpeed loads", count, 2);

            return code;
        }
    }

    [HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.SetCoilheadOnCooldownClientRpc))]
    internal static class CooldownRpc_Patch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Both the 20 set by this RPC and the 11 set earlier in Update now read
            // Tuning.Cooldown.
            IL.Report("SetCoilheadOnCooldownClientRpc", "cooldown 20f",
                      IL.ReplaceFloat(code, 20f, nameof(Tuning.Cooldown)), 1);
            return code;
        }
    }

    [HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.OnCollideWithPlayer))]
    internal static class OnCollide_Patch
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var method = AccessTools.Method(typeof(Tuning), nameof(Tuning.HitDamage));
            int count = 0;
            foreach (var ci in code)
            {
                // 90 fits the short form of Ldc_I4, but a compiler may use either, so both
                // encodings are checked.
                if (ci.opcode != OpCodes.Ldc_I4_S && ci.opcode != OpCodes.Ldc_I4)
                    continue;
                // Convert.ToInt32 handles both operand types, the sbyte of the short form and the
                // int of the long one.
                if (System.Convert.ToInt32(ci.operand) != 90)
                    continue;
                ci.opcode = OpCodes.Call;
                ci.operand = method;
                count++;
            }
            IL.Report("OnCollideWithPlayer", "damage 90", count, 1);
            return code;
        }
    }
}
