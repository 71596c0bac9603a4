/*
 * Scans each VideoMakerModa method that has a body for a comparison that loads the same local
 * twice before get_Id calls. It redirects the second load to the local holding the get_Id_color2 /
 * GetColor result. Apply returns true if any method changed. A redirected pair no longer loads the
 * same local twice, so a rerun finds nothing.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace YoutubersLifeFixes.Fixes;

public class TotalColorLookFix : IFix
{
    public string Name => "Fashion total color look check";

    public bool Apply(ModuleDefinition module)
    {
        var videoMaker = CecilHelpers.FindType(module, "VideoMakerModa");
        bool applied = false;

        foreach (var method in videoMaker.Methods)
        {
            if (!method.HasBody)
                continue;
            // SimplifyMacros turns ldloc.0 to ldloc.3 and ldloc.s into plain ldloc with a
            // VariableDefinition operand, which the OpCodes.Ldloc/Stloc checks and casts below
            // rely on. OptimizeMacros then shortens every method again, changed or not.
            method.Body.SimplifyMacros();

            VariableDefinition color2 = FindColor2(method);
            if (color2 != null && ReplaceSelfComparison(method, color2))
                applied = true;

            method.Body.OptimizeMacros();
        }

        return applied;
    }

    // get_Id_color2() followed by GetColor() stored in a variable:
    // that variable holds the chosen total look.
    private static VariableDefinition FindColor2(MethodDefinition method)
    {
        var instructions = method.Body.Instructions;
        for (int i = 0; i + 2 < instructions.Count; i++)
        {
            if (CecilHelpers.IsCall(instructions[i], "get_Id_color2") &&
                CecilHelpers.IsCall(instructions[i + 1], "GetColor") &&
                instructions[i + 2].OpCode == OpCodes.Stloc)
            {
                // Only the first matching store is used.
                return (VariableDefinition)instructions[i + 2].Operand;
            }
        }
        return null;
    }

    // Ldloc A; get_Id_Cloth_color; Ldloc A; get_Id_Cloth_color
    // compares a color with itself, which is always true: compare with color2 instead.
    private static bool ReplaceSelfComparison(MethodDefinition method, VariableDefinition color2)
    {
        var instructions = method.Body.Instructions;
        bool applied = false;
        for (int i = 0; i + 3 < instructions.Count; i++)
        {
            bool match = instructions[i].OpCode == OpCodes.Ldloc &&
                CecilHelpers.IsCall(instructions[i + 1], "get_Id", "Cloth_color") &&
                instructions[i + 2].OpCode == OpCodes.Ldloc &&
                CecilHelpers.IsCall(instructions[i + 3], "get_Id", "Cloth_color");
            if (!match)
                continue;

            var first = (VariableDefinition)instructions[i].Operand;
            var second = (VariableDefinition)instructions[i + 2].Operand;
            // Skipping first == color2 leaves a comparison that already uses the color2 local
            // untouched.
            if (ReferenceEquals(first, second) && !ReferenceEquals(first, color2))
            {
                // Example: ldloc V3; get_Id; ldloc V3; get_Id becomes ldloc V3; get_Id; ldloc
                // color2; get_Id.
                instructions[i + 2].Operand = color2;
                applied = true;
            }
        }
        return applied;
    }
}
