/*
 * Changes the value returned by YoutuberDAO.GetReverseRanking. Before the final return, the result
 * is saved and the best channel for this youtuber's Id is fetched from ChannelDAO. With at least
 * 1,000,000 subscribers the result is raised to at least 26; otherwise, with at least 100,000, it
 * is raised to at least 11. A null channel skips both raises. An ldc.i8 of the highest threshold
 * in the body marks the method as done.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace YoutubersLifeFixes.Fixes;

public class VenueUnlockFix : IFix
{
    private const long Venue2Subscribers = 100000;
    private const long Venue3Subscribers = 1000000;
    private const int Venue2Rank = 11;
    private const int Venue3Rank = 26;

    public string Name => "Venue unlock by subscribers";

    public bool Apply(ModuleDefinition module)
    {
        var getReverseRanking = CecilHelpers.FindMethod(module, "YoutuberDAO", "GetReverseRanking");
        if (IsAlreadyApplied(getReverseRanking))
            return false;

        var getBestChannel = CecilHelpers.FindMethod(module, "ChannelDAO", "getBestChannelYoutuber");
        var createYoutuber = CecilHelpers.FindMethod(module, "ChannelDAO", "GetRanking");
        var getChannelId = CecilHelpers.FindCalledMethod(createYoutuber, "get_Id");
        var getSubscribers = CecilHelpers.FindCalledMethod(getBestChannel, "get_Subscribers");

        var body = getReverseRanking.Body;
        body.SimplifyMacros();
        var ranking = AddLocal(body, module.TypeSystem.Int32);
        var channel = AddLocal(body, getBestChannel.ReturnType);
        var subscribers = AddLocal(body, module.TypeSystem.Int64);

        var il = body.GetILProcessor();
        // The last instruction is taken as the return. The original result is still on the stack
        // there, and the first inserted stloc captures it.
        var ret = body.Instructions[body.Instructions.Count - 1];
        // general reloads the possibly raised ranking. It is both the null-channel branch target
        // and the returned value, placed last, just before ret.
        var general = il.Create(OpCodes.Ldloc, ranking);

        CecilHelpers.InsertBefore(il, ret,
            il.Create(OpCodes.Stloc, ranking),                 // ranking = original result
            il.Create(OpCodes.Ldarg_0),                        // this
            il.Create(OpCodes.Callvirt, getChannelId),         // .Id
            il.Create(OpCodes.Call, getBestChannel),           // ChannelDAO.getBestChannelYoutuber(id)
            il.Create(OpCodes.Stloc, channel),
            il.Create(OpCodes.Ldloc, channel),
            il.Create(OpCodes.Brfalse, general),
            il.Create(OpCodes.Ldloc, channel),
            il.Create(OpCodes.Callvirt, getSubscribers),       // Subscribers
            il.Create(OpCodes.Stloc, subscribers));
        // Highest threshold first, as these cases show. With 2,000,000 subscribers and ranking 5,
        // the result becomes 26, and the 100,000 check then sees 26 >= 11 and leaves it. With
        // 150,000 subscribers and ranking 5, the first check is skipped and the result becomes 11.
        // A ranking of 30 stays 30 in both cases.
        InsertRaiseRank(il, ret, subscribers, ranking, Venue3Subscribers, Venue3Rank);
        InsertRaiseRank(il, ret, subscribers, ranking, Venue2Subscribers, Venue2Rank);

        // return ranking
        CecilHelpers.InsertBefore(il, ret, general);
        // InitLocals makes every local, old and new, start zeroed.
        body.InitLocals = true;
        body.OptimizeMacros();
        return true;
    }

    // if (subscribers >= min && ranking < newRank) ranking = newRank
    private static void InsertRaiseRank(ILProcessor il, Instruction before,
        VariableDefinition subscribers, VariableDefinition ranking, long minSubscribers, int newRank)
    {
        // end is a Nop after the block. blt skips when subscribers are below the minimum, and bge
        // skips when ranking is already at or above newRank, so the value is never lowered.
        var end = il.Create(OpCodes.Nop);
        CecilHelpers.InsertBefore(il, before,
            il.Create(OpCodes.Ldloc, subscribers),
            il.Create(OpCodes.Ldc_I8, minSubscribers),
            il.Create(OpCodes.Blt, end),
            il.Create(OpCodes.Ldloc, ranking),
            il.Create(OpCodes.Ldc_I4, newRank),
            il.Create(OpCodes.Bge, end),
            il.Create(OpCodes.Ldc_I4, newRank),
            il.Create(OpCodes.Stloc, ranking),
            end);
    }

    private static VariableDefinition AddLocal(MethodBody body, TypeReference type)
    {
        var variable = new VariableDefinition(type);
        body.Variables.Add(variable);
        return variable;
    }

    // the patched method loads the highest subscriber threshold
    private static bool IsAlreadyApplied(MethodDefinition method)
    {
        foreach (var instruction in method.Body.Instructions)
        {
            // The (long) unbox relies on each ldc.i8 operand being a boxed long.
            if (instruction.OpCode == OpCodes.Ldc_I8 &&
                (long)instruction.Operand == Venue3Subscribers)
                return true;
        }
        return false;
    }
}
