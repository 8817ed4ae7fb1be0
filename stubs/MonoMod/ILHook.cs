/*
 * Stand-in for MonoMod's IL hooks (MonoMod.RuntimeDetour.ILHook, with MonoMod.Cil's ILContext and
 * ILCursor). Harmony's CodeInstruction serves as the instruction: the manipulator's edit is
 * applied at once as a Lib.Harmony transpiler, and Dispose takes it off again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod
{
    /// <summary>
    /// Hands the instructions of each patched method to the manipulator of its hook.
    /// </summary>
    internal static class HarmonyTranspiler
    {
        public static readonly Dictionary<MethodBase, ILContext.Manipulator> Manipulators = new();

        public static readonly HarmonyMethod Method =
            new(typeof(HarmonyTranspiler).GetMethod(nameof(Transpile), BindingFlags.NonPublic | BindingFlags.Static));

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            ILContext il = new(instructions.ToList());
            Manipulators[__originalMethod](il);
            return il.Instrs;
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public ILContext(List<CodeInstruction> instrs)
        {
            Instrs = instrs;
        }

        public List<CodeInstruction> Instrs { get; }
    }

    public class ILCursor
    {
        private readonly ILContext _context;

        public ILCursor(ILContext context)
        {
            _context = context;
        }

        public int Index { get; set; }

        /// <summary>
        /// Finds the next run of instructions that match the predicates in order, and puts the
        /// cursor before or behind it.
        /// </summary>
        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
        {
            List<CodeInstruction> instrs = _context.Instrs;
            for (int start = Index; start + predicates.Length <= instrs.Count; start++)
            {
                if (!predicates.Select((predicate, i) => predicate(instrs[start + i])).All(match => match))
                    continue;
                Index = moveType == MoveType.After ? start + predicates.Length : start;
                return true;
            }
            return false;
        }

        public ILCursor EmitCall(MethodBase method)
        {
            _context.Instrs.Insert(Index++, new CodeInstruction(OpCodes.Call, method));
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCallOrCallvirt(this CodeInstruction instr, MethodBase method) =>
            (instr.opcode == OpCodes.Call || instr.opcode == OpCodes.Callvirt) && Equals(instr.operand, method);
    }
}

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        private readonly MethodBase _method;
        private readonly Harmony _harmony;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            _method = method;
            _harmony = new Harmony($"ILHook {method.DeclaringType}.{method.Name}");
            HarmonyTranspiler.Manipulators[method] = manipulator;
            _harmony.Patch(method, transpiler: HarmonyTranspiler.Method);
        }

        public void Dispose()
        {
            _harmony.Unpatch(_method, HarmonyPatchType.Transpiler, _harmony.Id);
            HarmonyTranspiler.Manipulators.Remove(_method);
        }
    }
}
