/*
 * Rewrites StoryEventConcertPublico.AcceptStory so that, just after its base AcceptStory call, an
 * unset tipoConcierto is filled in: Concierto1 by default, replaced by Concierto2 when the
 * organizer's ranking is below maxRankingSmall. Any existing store to tipoConcierto in AcceptStory
 * counts as already applied, so a second run adds nothing. The get_Id_organizer, GetYoutuber and
 * GetRanking references are copied from calls CreateStory already makes, so the new instructions
 * call exactly those overloads.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace YoutubersLifeFixes.Fixes;

public class PublicConcertVenueFix : IFix
{
    public string Name => "Public concert jobs book a concert, not a disco";

    public bool Apply(ModuleDefinition module)
    {
        var storyType = CecilHelpers.FindType(module, "StoryEventConcertPublico");
        var acceptStory = CecilHelpers.FindMethod(module, "StoryEventConcertPublico", "AcceptStory");
        var createStory = CecilHelpers.FindMethod(module, "StoryEventConcertPublico", "CreateStory");
        var tipoConciertoField = CecilHelpers.FindField(storyType, "tipoConcierto");
        var concertField = CecilHelpers.FindField(storyType, "concert");
        var maxRankingSmallField = CecilHelpers.FindField(storyType, "maxRankingSmall");

        // This check also returns false if the method writes tipoConcierto on its own for any
        // reason.
        foreach (var instruction in acceptStory.Body.Instructions)
        {
            if (instruction.OpCode == OpCodes.Stfld &&
                ReferenceEquals(instruction.Operand, tipoConciertoField))
                return false;
        }

        // GetEnumValue's results are passed to Ldc_I4, so the enum members' numeric values are
        // written as constants into the new instructions.
        var eventType = CecilHelpers.FindNestedType(CecilHelpers.FindType(module, "EventDAO"), "EType");
        var concierto1 = CecilHelpers.GetEnumValue(eventType, "Concierto1");
        var concierto2 = CecilHelpers.GetEnumValue(eventType, "Concierto2");

        var get_Id_organizer = CecilHelpers.FindCalledMethod(createStory, "get_Id_organizer");
        var getYoutuber = CecilHelpers.FindCalledMethod(createStory, "GetYoutuber");
        var getRanking = CecilHelpers.FindCalledMethod(createStory, "GetRanking");

        var body = acceptStory.Body;
        // SimplifyMacros turns short branch and load forms into long ones, so insertions cannot
        // push a short branch out of range; OptimizeMacros at the end shortens them again where
        // they fit.
        body.SimplifyMacros();

        Instruction acceptStoryCall = null;
        // The first call named AcceptStory is used as the base call; inserting after it lets the
        // base logic run before the venue is chosen.
        foreach (var instruction in body.Instructions)
        {
            if (CecilHelpers.IsCall(instruction, "AcceptStory"))
            {
                acceptStoryCall = instruction;
                break;
            }
        }
        if (acceptStoryCall == null)
            throw new Exception("StoryEventConcertPublico.AcceptStory: base.AcceptStory() not found");

        var il = body.GetILProcessor();
        // end is a Nop appended as the last inserted instruction, so both skips land just past the
        // block. Example with maxRankingSmall 10: a nonzero tipoConcierto branches to end at once;
        // ranking 12 keeps Concierto1 through bge; ranking 4 falls through and stores Concierto2.
        var end = il.Create(OpCodes.Nop);

        // If the venue kind is still unset, pick it from the organizer's ranking:
        // Concierto1 at or above maxRankingSmall, Concierto2 below it.
        CecilHelpers.InsertAfter(il, acceptStoryCall,
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldfld, tipoConciertoField),
            il.Create(OpCodes.Brtrue, end),
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldc_I4, concierto1),
            il.Create(OpCodes.Stfld, tipoConciertoField),
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldfld, concertField),
            il.Create(OpCodes.Callvirt, get_Id_organizer),
            il.Create(OpCodes.Call, getYoutuber),
            il.Create(OpCodes.Call, getRanking),
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldfld, maxRankingSmallField),
            il.Create(OpCodes.Bge, end),
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldc_I4, concierto2),
            il.Create(OpCodes.Stfld, tipoConciertoField),
            end);

        body.OptimizeMacros();
        // true reports that the module was changed.
        return true;
    }
}
