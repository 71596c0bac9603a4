using MC = Mono.Cecil;
using MCR = Mono.Cecil.Rocks;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace YoutubersLifeFixes.Fixes;
// Collaborators whose computer you used don't go back to working on it.
// Their task is driven from `NewAction`. After the editing branch, a check on `currentAction` returns early, so the collaborator
// never starts another video and stops.
// Instead of returning there, that check now jumps to the same CreateVideo call the editing branch makes, then returns.
public class CollaboratorEditingFix : IFix
{
    public string Name => "Collaborators don't get stuck after you use their computer";

    public bool Apply(MC.ModuleDefinition module)
    {
        MC.MethodDefinition newAction = CecilHelpers.FindMethod(module, "AI_Colaborator", "NewAction");
        // Expands short forms so the branch below compares as plain Brfalse. OptimizeMacros
        // shortens them again on both return paths.
        MCR.MethodBodyRocks.SimplifyMacros(newAction.Body);

        var instructions = newAction.Body.Instructions;
        int checkIndex = IndexOfCall(instructions, 0, "IsComputerRenderingOrUploading");
        int createVideoIndex = IndexOfCall(instructions, checkIndex, "CreateVideo");

        // The CreateVideo call in the editing branch is preceded by loads of the `manager` and `youtuberID` fields;
        // the same fields and call are reused below.
        MC.FieldReference managerField = (MC.FieldReference)instructions[createVideoIndex - 2].Operand;
        MC.FieldReference youtuberIDField = (MC.FieldReference)instructions[createVideoIndex - 1].Operand;
        // `getComputer` holds the CreateVideo reference taken from that call.
        MC.MethodReference getComputer = (MC.MethodReference)instructions[createVideoIndex].Operand;

        if (managerField.Name != "manager" || youtuberIDField.Name != "youtuberID")
        {
            throw new System.Exception("AI_Colaborator.NewAction: editing branch looks different than expected");
        }

        // After the editing branch, the currentAction check returns early when it fails.
        int idleCheckIndex = IndexOfCall(instructions, createVideoIndex, "get_currentAction");
        // get_currentAction is followed by brfalse and ret. A nonzero result falls through to ret,
        // while a null or zero result takes the branch.
        MC.Cil.Instruction idleBranch = instructions[idleCheckIndex + 1];
        MC.Cil.Instruction idleReturn = instructions[idleCheckIndex + 2];

        if (idleBranch.OpCode != OpCodes.Brfalse || idleReturn.OpCode != OpCodes.Ret)
        {
            throw new System.Exception("AI_Colaborator.NewAction: currentAction check looks different than expected");
        }

        // The branch's current target is what distinguishes a previous run.
        if (IsAlreadyApplied((MC.Cil.Instruction)idleBranch.Operand))
        {
            // Restores the short forms that SimplifyMacros expanded above.
            MCR.MethodBodyRocks.OptimizeMacros(newAction.Body);
            return false;
        }

        MC.Cil.ILProcessor il = newAction.Body.GetILProcessor();
        // This first inserted instruction becomes the new branch target.
        MC.Cil.Instruction startItem = il.Create(OpCodes.Ldarg_0);

        // The same CreateVideo call as the editing branch, dropping its result and returning, and reroute the
        // currentAction check here
        CecilHelpers.InsertAfter(il, idleReturn,
            startItem,
            il.Create(OpCodes.Ldfld, managerField),
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldfld, managerField),
            il.Create(OpCodes.Ldfld, youtuberIDField),
            il.Create(OpCodes.Callvirt, getComputer),
            il.Create(OpCodes.Pop),
            il.Create(OpCodes.Ret));

        // The new block sits after the ret, so it is reached only through this branch. The nonzero
        // case still returns.
        idleBranch.Operand = startItem;
        MCR.MethodBodyRocks.OptimizeMacros(newAction.Body);

        return true;
    }

    // Whether the branch target already starts a video, i.e. the fix was applied on a previous run
    private static bool IsAlreadyApplied(MC.Cil.Instruction idleTarget)
    {
        MC.Cil.Instruction instruction = idleTarget;

        // In the inserted block, CreateVideo is the sixth instruction (index 5), so six steps are
        // enough. A null stops the search at the end of the method.
        for (int i = 0; i < 6 && instruction != null; i++)
        {
            // A CreateVideo call within the first few instructions means the branch was already rerouted
            if (CecilHelpers.IsCall(instruction, "CreateVideo"))
            {
                return true;
            }
            instruction = instruction.Next;
        }
        return false;
    }

    // Finds the index of the next call to the named method
    private static int IndexOfCall(Mono.Collections.Generic.Collection<MC.Cil.Instruction> code, int startIndex, string methodName)
    {
        // The search starts at startIndex inclusive, so each lookup only sees calls at or after
        // the previous hit.
        for (int i = startIndex; i < code.Count; i++)
        {
            if (CecilHelpers.IsCall(code[i], methodName))
            {
                return i;
            }
        }
        throw new System.Exception("AI_Colaborator.NewAction: call to " + methodName + " not found");
    }
}
