/*
 * Patch contract: a display Name, and Apply reporting whether the module changed.
 */
using Mono.Cecil;

namespace YoutubersLifeFixes;

public interface IFix
{
    string Name { get; }
    bool Apply(ModuleDefinition module);
}
