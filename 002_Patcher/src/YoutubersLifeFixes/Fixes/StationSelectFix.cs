/*
 * Rewrites UIVideoCreativity.setPCGroup so that, after the dropPCGroups dropdown is rebuilt with
 * ClearAndAddOptions, its value is set to UIController.instance.pc_group_selected through
 * SetValueWithoutNotify. The no-notify setter changes the shown selection without raising the
 * dropdown's change callback. Any existing SetValueWithoutNotify call in setPCGroup marks the
 * method as done.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace YoutubersLifeFixes.Fixes;

public class StationSelectFix : IFix
{
    public string Name => "Station 1 can be selected again";

    public bool Apply(ModuleDefinition module)
    {
        var setPCGroup = CecilHelpers.FindMethod(module, "UIVideoCreativity", "setPCGroup");
        if (CecilHelpers.ContainsCall(setPCGroup, "SetValueWithoutNotify"))
            return false;

        var uiVideo = CecilHelpers.FindType(module, "UIVideoCreativity");
        var dropPCGroups = CecilHelpers.FindField(uiVideo, "dropPCGroups");

        var uiController = CecilHelpers.FindType(module, "UIController");
        var get_instance = CecilHelpers.FindMethod(module, "UIController", "get_instance");
        var pcGroupSelected = CecilHelpers.FindField(uiController, "pc_group_selected");

        // Looks for a one-parameter SetValueWithoutNotify on the field's declared type and its
        // base types, then imports it into this module so the call can reference it.
        var dropdownType = CecilHelpers.FindMethodInBaseTypes(dropPCGroups.FieldType, "SetValueWithoutNotify", 1);
        var setValue = module.ImportReference(dropdownType);

        var rebuildCall = FindStationListRebuild(setPCGroup);
        var il = setPCGroup.Body.GetILProcessor();

        CecilHelpers.InsertAfter(il, rebuildCall,
            il.Create(OpCodes.Ldarg_0),                                      // this
            il.Create(OpCodes.Ldfld, dropPCGroups),                          // this.dropPCGroups
            il.Create(OpCodes.Call, get_instance),                           // UIController.instance
            il.Create(OpCodes.Ldfld, pcGroupSelected),                       // .pc_group_selected
            il.Create(OpCodes.Callvirt, setValue));                          // dropPCGroups.SetValueWithoutNotify(...)
        return true;
    }

    /// <summary>
    /// For each ClearAndAddOptions call, this looks back at most six instructions for the nearest
    /// ldfld, and returns the call only if that load reads dropPCGroups. Example: ldarg.0; ldfld
    /// dropPCGroups; ldloc list; call ClearAndAddOptions matches. Throws if no call qualifies.
    /// </summary>
    private static Instruction FindStationListRebuild(MethodDefinition method)
    {
        var instructions = method.Body.Instructions;
        for (int i = 0; i < instructions.Count; i++)
        {
            if (!CecilHelpers.IsCall(instructions[i], "ClearAndAddOptions"))
                continue;
            // The nearest ldfld decides the match: a load of any other field stops the look-back
            // for this call.
            for (int j = i - 1; j >= 0 && j >= i - 6; j--)
            {
                if (instructions[j].OpCode == OpCodes.Ldfld)
                {
                    if (CecilHelpers.IsFieldLoad(instructions[j], "dropPCGroups"))
                        return instructions[i];
                    break;
                }
            }
        }
        throw new Exception("UIVideoCreativity.setPCGroup: station dropdown rebuild not found");
    }
}
