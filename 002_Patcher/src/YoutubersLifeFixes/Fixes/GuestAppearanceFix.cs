using MC = Mono.Cecil;
using MCR = Mono.Cecil.Rocks;

namespace YoutubersLifeFixes.Fixes;
// A guest appearance could lose up to 10000 subscribers: the story clamps the subscriber change with `Mathf.Max(-10000, ...)`.
// The lower bound is raised to 0, so a guest appearance never takes away subscribers.
public class GuestAppearanceFix : IFix
{
    // Also covers the story type for guest appearances when on cooking content channels
    private static readonly string[] GuestAppearanceStories =
        {
            "StoryMakeVideoOutside",
            "StoryMakeVideoCocinaOutside",
        };

    private const int OriginalMinimum = -10000;
    private const int FixedMinimum = 0;

    public string Name => "Guest appearances never lose subscribers";

    // Returns true if any story was changed
    public bool Apply(MC.ModuleDefinition module)
    {
        bool changed = false;

        // There are multiple guest appearance stories, so apply the fix to each one
        foreach (string typeName in GuestAppearanceStories)
        {
            MC.MethodDefinition checkComplete = CecilHelpers.FindMethod(module, typeName, "CheckCompleteStory");

            // After SimplifyMacros every constant is ldc.i4 with an Int32 operand and every local
            // load is ldloc, so the pattern and cast below match. A 0 written earlier becomes
            // ldc.i4.0 and is read back as ldc.i4 0 on the next run.
            MCR.MethodBodyRocks.SimplifyMacros(checkComplete.Body);

            MC.Cil.Instruction minimumInstruction = FindSubscriberMinimum(checkComplete);
            int minimum = (System.Int32)minimumInstruction.Operand;

            // -10000 is replaced and 0 counts as already applied. Any other value aborts the whole
            // run.
            if (minimum == OriginalMinimum)
            {
                minimumInstruction.Operand = FixedMinimum;
                changed = true;
            }
            else if (minimum != FixedMinimum)
            {
                throw new System.Exception(typeName + ": unexpected subscriber minimum " + minimum);
            }
            // Runs whether or not the value changed, so the short forms are always restored.
            MCR.MethodBodyRocks.OptimizeMacros(checkComplete.Body);
        }
        return changed;
    }

    // The constant passed as the lower bound to `Mathf.Max` (ldc.i4, ldloc, call Mathf.Max)
    private static MC.Cil.Instruction FindSubscriberMinimum(MC.MethodDefinition method)
    {
        var code = method.Body.Instructions;

        // i + 2 < Count keeps the three-instruction window inside the body.
        for (int i = 0; i + 2 < code.Count; i++)
        {
            if (code[i].OpCode == MC.Cil.OpCodes.Ldc_I4
                && code[i + 1].OpCode == MC.Cil.OpCodes.Ldloc
                && CecilHelpers.IsCall(code[i + 2], "Max", "Mathf"))
            {
                return code[i];
            }
        }
        throw new System.Exception(method.DeclaringType.Name + ".CheckCompleteStory: subscriber minimum not found");
    }
}
