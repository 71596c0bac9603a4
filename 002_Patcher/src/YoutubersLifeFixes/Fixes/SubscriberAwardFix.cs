/*
 * Prepends to SubscriberTrophies.DailyCheck a guard that returns at once unless Loader.IsInHouse()
 * is true. Brtrue jumps to the original first instruction, and an IsInHouse call in first position
 * marks the method as done.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace YoutubersLifeFixes.Fixes;

public class SubscriberAwardFix : IFix
{
    public string Name => "Play button awards wait until you're home";

    public bool Apply(ModuleDefinition module)
    {
        var dailyCheck = CecilHelpers.FindMethod(module, "SubscriberTrophies", "DailyCheck");
        var ret = dailyCheck.Body.Instructions[0];
        if (CecilHelpers.IsCall(ret, "IsInHouse", "Loader"))
            return false;

        var isInHouse = CecilHelpers.FindMethod(module, "Loader", "IsInHouse");
        var il = dailyCheck.Body.GetILProcessor();
        CecilHelpers.InsertBefore(il, ret,
            il.Create(OpCodes.Call, isInHouse),
            il.Create(OpCodes.Brtrue, ret),
            il.Create(OpCodes.Ret));
        return true;
    }
}
