/*
 * Swaps the venue constant that `StoryEventConcert.AcceptStory` uses after its `maxRankingMid`
 * check from the EType value `Concierto2` to `Concierto3`. The enum values are read from the
 * game's own `EventDAO.EType` constants, not hard-coded. A constant already equal to `Concierto3`
 * counts as already applied, and any other value throws.
 */
using MC = Mono.Cecil;
using MCR = Mono.Cecil.Rocks;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace YoutubersLifeFixes.Fixes;
// When a concert story is accepted, the venue chosen after the `maxRankingMid` ranking check was Concierto2.
// Opening-act gigs use Concierto3 there instead.
public class OpeningActVenueFix : IFix
{
    public string Name => "Opening-act gigs use venue 3";

    public bool Apply(MC.ModuleDefinition module)
    {
        MC.TypeDefinition eTypeType = CecilHelpers.FindNestedType(CecilHelpers.FindType(module, "EventDAO"), "EType");
        int concierto2 = CecilHelpers.GetEnumValue(eTypeType, "Concierto2");
        int concierto3 = CecilHelpers.GetEnumValue(eTypeType, "Concierto3");

        MC.MethodDefinition acceptStory = CecilHelpers.FindMethod(module, "StoryEventConcert", "AcceptStory");

        // Expands short forms such as `ldc.i4.s` or `ldc.i4.2` into plain `Ldc_I4` with an Int32
        // operand. Without this, the opcode test in `FindVenueForTopTen` and the cast below would
        // miss them; `OptimizeMacros` shortens them again afterwards.
        MCR.MethodBodyRocks.SimplifyMacros(acceptStory.Body);

        MC.Cil.Instruction venueInstruction = FindVenueForTopTen(acceptStory);
        int venueId = (System.Int32)venueInstruction.Operand;
        bool changed = false;

        if (venueId == concierto2)
        {
            venueInstruction.Operand = concierto3;
            changed = true;
        }
        else if (venueId != concierto3)
        {
            throw new System.Exception("AcceptStory: unexpected venue value " + venueId);
        }

        MCR.MethodBodyRocks.OptimizeMacros(acceptStory.Body);
        return changed;
    }

    // The venue constant: the first `ldc` after the `maxRankingMid` load in `AcceptStory`
    private static MC.Cil.Instruction FindVenueForTopTen(MC.MethodDefinition method)
    {
        // Stays false until the first `maxRankingMid` load, so integer constants earlier in the
        // method are ignored.
        bool checkedRanking = false;

        foreach (MC.Cil.Instruction instruction in method.Body.Instructions)
        {
            if (CecilHelpers.IsFieldLoad(instruction, "maxRankingMid"))
            {
                checkedRanking = true;
            }
            else if (checkedRanking && instruction.OpCode == OpCodes.Ldc_I4)
            {
                // Returns the first `Ldc_I4` anywhere after that load, whatever instructions lie
                // between them.
                return instruction;
            }
        }
        throw new System.Exception("AcceptStory: maxRankingMid branch not found");
    }
}
