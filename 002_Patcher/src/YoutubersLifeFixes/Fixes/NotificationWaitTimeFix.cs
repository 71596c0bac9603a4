/*
 * Scans every method with a body on UINotificationBox for a `get_Waittime` call directly followed
 * by a `set_Waittime` call, and rewrites the pair so the value set comes from
 * `this.data.waitTime`. The `data` field is found first, and its type is resolved to find
 * `waitTime`. Returns true if at least one pair was rewritten.
 */
using MC = Mono.Cecil;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace YoutubersLifeFixes.Fixes;
// UINotificationBox passed the result of `get_Waittime` to `set_Waittime`. The value passed now comes from the
// notification's own `data.waitTime` instead.
public class NotificationWaitTimeFix : IFix
{
    public string Name => "Notification wait time saved";

    public bool Apply(MC.ModuleDefinition module)
    {
        MC.TypeDefinition type = CecilHelpers.FindType(module, "UINotificationBox");
        MC.FieldDefinition dataField = CecilHelpers.FindField(type, "data");
        MC.FieldDefinition waitTimeField = CecilHelpers.FindField(dataField.FieldType.Resolve(), "waitTime");

        bool changed = false;
        foreach (MC.MethodDefinition method in type.Methods)
        {
            if (!method.HasBody)
            {
                continue;
            }

            var code = method.Body.Instructions;
            MC.Cil.ILProcessor il = method.Body.GetILProcessor();

            // Starts at 1 because the instruction before `get_Waittime` is reused, and stops early
            // enough that `code[i + 1]` exists.
            for (int i = 1; i + 1 < code.Count; i++)
            {
                if (!CecilHelpers.IsCall(code[i], "get_Waittime") || !CecilHelpers.IsCall(code[i + 1], "set_Waittime"))
                {
                    continue;
                }

                // The instruction before `get_Waittime` and the call itself become `this.data`, followed by `.waitTime`
                MC.Cil.Instruction receiver = code[i - 1];
                MC.Cil.Instruction dataLoad = code[i];

                // Before the rewrite, the receiver load and the getter call left one value on the
                // stack. After it, `ldarg.0`, `ldfld data` and `ldfld waitTime` also leave exactly
                // one value, so `set_Waittime` still gets what it expects.
                receiver.OpCode = OpCodes.Ldarg_0;
                receiver.Operand = null;

                dataLoad.OpCode = OpCodes.Ldfld;
                dataLoad.Operand = dataField;

                // The added instruction makes the list one longer while the loop runs; the loop
                // then visits it, and since it is not a call it is skipped.
                CecilHelpers.InsertAfter(il, dataLoad, il.Create(OpCodes.Ldfld, waitTimeField));
                changed = true;
            }
        }
        // On a second run `get_Waittime` has already become an `ldfld`, so the pattern no longer
        // matches and this returns false.
        return changed;
    }
}
