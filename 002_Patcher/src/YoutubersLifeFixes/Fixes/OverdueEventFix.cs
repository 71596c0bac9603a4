using MC = Mono.Cecil;
using MCR = Mono.Cecil.Rocks;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace YoutubersLifeFixes.Fixes;
// An event whose end time has already passed when it comes up is skipped instead of being played: it is reported as cancelled
// and not gone to. `Events.SkipIfAlreadyOver` is added for this (a build that already has it only gets the game event check).
public class OverdueEventFix : IFix
{
    private const string SkipMethodName = "SkipIfAlreadyOver";

    public string Name => "Events that ended while you were away are skipped";

    // Returns true if any method was changed
    public bool Apply(MC.ModuleDefinition module)
    {
        MC.TypeDefinition eventsType = CecilHelpers.FindType(module, "Events");
        MC.TypeDefinition daoEventType = CecilHelpers.FindReferencedType(module, "DAO.Event");
        // Imported so this module can call a getter declared in another assembly.
        MC.MethodReference getIsGame = module.ImportReference(CecilHelpers.FindMethod(daoEventType, "get_Is_game"));

        foreach (MC.MethodDefinition method in eventsType.Methods)
        {
            // The method's presence marks an earlier run, so Update is not patched again in this
            // branch.
            if (method.Name == SkipMethodName)
            {
                // The method is already there, so only the game event check may still be missing
                if (CecilHelpers.ContainsCall(method, "get_Is_game"))
                {
                    return false;
                }
                InsertPerformerCheck(method, getIsGame);
                return true;
            }
        }

        // The game event check goes in before the method is added to Events, ahead of its first
        // instruction.
        MC.MethodDefinition skipMethod = CreateSkipIfAlreadyOver(module, eventsType);
        InsertPerformerCheck(skipMethod, getIsGame);
        eventsType.Methods.Add(skipMethod);

        // Check right before `letsParty` is called
        MC.MethodDefinition update = CecilHelpers.FindMethod(module, "Events", "Update");
        // Only the first letsParty call in Update is guarded.
        InsertCheckBeforeLetsParty(update, skipMethod);

        return true;
    }

    // `if (evt.Is_game) return false;` at the start, so game events are never skipped
    private static void InsertPerformerCheck(MC.MethodDefinition skipMethod, MC.MethodReference getIsGame)
    {
        MC.Cil.ILProcessor il = skipMethod.Body.GetILProcessor();
        // The original first instruction is the branch target, so non-game events carry on into
        // the existing body.
        MC.Cil.Instruction entry = skipMethod.Body.Instructions[0];

        // ldarg.1 is `evt`, because in this instance method argument 0 is `this`.
        CecilHelpers.InsertBefore(il, entry,
            il.Create(OpCodes.Ldarg_1),
            il.Create(OpCodes.Callvirt, getIsGame),
            il.Create(OpCodes.Brfalse, entry),
            il.Create(OpCodes.Ldc_I4_0),
            il.Create(OpCodes.Ret));
    }

    // Inserts the skip check into `Update` right before `letsParty` is called, returning out of `Update` when the event is already over
    private static void InsertCheckBeforeLetsParty(MC.MethodDefinition update, MC.MethodDefinition skipMethod)
    {
        // After simplifying, `this` may appear as ldarg instead of ldarg.0, which is why both are
        // accepted below. Local loads become ldloc with their variable as operand.
        MCR.MethodBodyRocks.SimplifyMacros(update.Body);

        var code = update.Body.Instructions;
        int letsPartyIndex = -1;

        for (int i = 0; i < code.Count; i++)
        {
            if (CecilHelpers.IsCall(code[i], "letsParty"))
            {
                letsPartyIndex = i;
                break;
            }
        }

        // `letsParty` is preceded by loading `this`, the local and one of its fields
        if (letsPartyIndex < 3
            || (code[letsPartyIndex - 3].OpCode != OpCodes.Ldarg_0 && code[letsPartyIndex - 3].OpCode != OpCodes.Ldarg)
            || code[letsPartyIndex - 2].OpCode != OpCodes.Ldloc
            || code[letsPartyIndex - 1].OpCode != OpCodes.Ldfld)
        {
            throw new System.Exception("Events.Update: letsParty(nextEvent) call looks different than expected");
        }

        // The check reloads the same `this`, local and field that the call uses.
        MC.Cil.Instruction nextEventLoad = code[letsPartyIndex - 3];
        MC.Cil.VariableDefinition nextEventLocal = (MC.Cil.VariableDefinition)code[letsPartyIndex - 2].Operand;
        MC.FieldReference eventField = (MC.FieldReference)code[letsPartyIndex - 1].Operand;

        MC.Cil.ILProcessor il = update.Body.GetILProcessor();
        // Inserted before the `this` load, not just before the call, so the stack holds nothing of
        // the call's yet. A false result jumps on to the original load, and a true one returns
        // from Update with an empty stack.
        CecilHelpers.InsertBefore(il, nextEventLoad,
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldloc, nextEventLocal),
            il.Create(OpCodes.Ldfld, eventField),
            il.Create(OpCodes.Call, skipMethod),
            il.Create(OpCodes.Brfalse, nextEventLoad),
            il.Create(OpCodes.Ret));

        // Shortens the expanded branches and loads again.
        MCR.MethodBodyRocks.OptimizeMacros(update.Body);
    }

    // `private bool SkipIfAlreadyOver(Event evt)`:
    // returns true, after cancelling the event, if its day plus its time of day is earlier than the current day
    private static MC.MethodDefinition CreateSkipIfAlreadyOver(MC.ModuleDefinition module, MC.TypeDefinition eventsType)
    {        
        MC.TypeDefinition evtType = CecilHelpers.FindReferencedType(module, "DAO.Event");
        MC.TypeDefinition evtDataType = CecilHelpers.FindReferencedType(module, "DAO.Event_data");
        MC.TypeDefinition engineType = CecilHelpers.FindType(module, "Engine");
        MC.TypeDefinition narrativaType = CecilHelpers.FindType(module, "Narrativa");

        MC.MethodReference getEventId = module.ImportReference(CecilHelpers.FindMethod(evtType, "get_Id_event"));
        MC.MethodReference getNextEventId = module.ImportReference(CecilHelpers.FindMethod(evtType, "get_Id"));
        MC.MethodReference getDay = module.ImportReference(CecilHelpers.FindMethod(evtType, "get_Day"));
        MC.MethodReference getTime = module.ImportReference(CecilHelpers.FindMethod(evtDataType, "get_Time"));
        MC.MethodDefinition getEventData = CecilHelpers.FindMethod(CecilHelpers.FindType(module, "EventDAO"), "GetEventData", "Int32");
        MC.MethodDefinition engineGet = CecilHelpers.FindMethod(engineType, "Get");
        MC.FieldDefinition engineCurrentDayField = CecilHelpers.FindField(engineType, "current_day");
        MC.FieldDefinition engineNarrativaField = CecilHelpers.FindField(engineType, "narrativa");
        MC.MethodDefinition narrativaOnEventNotGoingEvent = CecilHelpers.FindMethod(narrativaType, "OnEventNotGoingEvent", "Boolean");
        MC.MethodDefinition playerCancelledEvent = CecilHelpers.FindMethod(eventsType, "PlayerCancelledEvent", "Int32");

        // No Static flag, so this is an instance method: argument 0 is `this` and argument 1 is
        // `evt`.
        MC.MethodDefinition method = new MC.MethodDefinition(SkipMethodName, MC.MethodAttributes.Private | MC.MethodAttributes.HideBySig,
            module.TypeSystem.Boolean);
        method.Parameters.Add(new MC.ParameterDefinition("evt", MC.ParameterAttributes.None, module.ImportReference(evtType)));

        MC.Cil.VariableDefinition dataLocal = new MC.Cil.VariableDefinition(module.ImportReference(evtDataType));
        method.Body.Variables.Add(dataLocal);
        // With InitLocals, dataLocal starts out null.
        method.Body.InitLocals = true;

        MC.Cil.ILProcessor il = method.Body.GetILProcessor();

        // Created here but appended last, so the branches below can target it.
        MC.Cil.Instruction returnFalse = il.Create(OpCodes.Ldc_I4_0);

        // No event data means no end time to go by, so the event is not skipped:
        // `if (EventDAO.GetEventData((int)evt.Id_event) == null) return false;`
        il.Append(il.Create(OpCodes.Ldarg_1));
        il.Append(il.Create(OpCodes.Callvirt, getEventId));
        // The id is narrowed to Int32 to match GetEventData(Int32).
        il.Append(il.Create(OpCodes.Conv_I4));
        il.Append(il.Create(OpCodes.Call, getEventData));
        il.Append(il.Create(OpCodes.Stloc, dataLocal));
        il.Append(il.Create(OpCodes.Ldloc, dataLocal));
        il.Append(il.Create(OpCodes.Brfalse, returnFalse));

        // `if (evt.Day + data.Time / 24 >= Engine.Get().current_day) return false;`
        il.Append(il.Create(OpCodes.Ldarg_1));
        il.Append(il.Create(OpCodes.Callvirt, getDay));
        il.Append(il.Create(OpCodes.Ldloc, dataLocal));
        il.Append(il.Create(OpCodes.Callvirt, getTime));
        il.Append(il.Create(OpCodes.Ldc_R4, 24f));
        il.Append(il.Create(OpCodes.Div));
        il.Append(il.Create(OpCodes.Add));
        il.Append(il.Create(OpCodes.Call, engineGet));
        il.Append(il.Create(OpCodes.Ldfld, engineCurrentDayField));
        il.Append(il.Create(OpCodes.Bge_Un, returnFalse));
        
        // The event is already over:
        // `PlayerCancelledEvent((int)evt.Id); Engine.Get().narrativa.OnEventNotGoingEvent(false); return true;`
        il.Append(il.Create(OpCodes.Ldarg_0));
        il.Append(il.Create(OpCodes.Ldarg_1));
        // The event is cancelled by Id, not by Id_event.
        il.Append(il.Create(OpCodes.Callvirt, getNextEventId));
        il.Append(il.Create(OpCodes.Conv_I4));
        il.Append(il.Create(OpCodes.Call, playerCancelledEvent));
        il.Append(il.Create(OpCodes.Call, engineGet));
        il.Append(il.Create(OpCodes.Ldfld, engineNarrativaField));
        // Passes false to OnEventNotGoingEvent.
        il.Append(il.Create(OpCodes.Ldc_I4_0));
        il.Append(il.Create(OpCodes.Callvirt, narrativaOnEventNotGoingEvent));
        il.Append(il.Create(OpCodes.Ldc_I4_1));
        il.Append(il.Create(OpCodes.Ret));

        // return false: the event is played as usual.
        il.Append(returnFalse);
        il.Append(il.Create(OpCodes.Ret));

        return method;
    }
}
