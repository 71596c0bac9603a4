/*
 * Reads the input assembly, runs every fix in list order against its main module, and writes the
 * result only if no fix failed and at least one changed something. With no output path the input
 * file itself is overwritten, after a one-time `.bak` copy.
 */
using System.IO;
using Mono.Cecil;

namespace YoutubersLifeFixes;
public class Program
{
    /// <summary>
    /// Process exit codes: 0 means written, 1 means any failure or bad usage, 2 means every fix was
    /// already present.
    /// </summary>
    private const int ExitWritten = 0;
    private const int ExitError = 1;
    private const int ExitNothingToDo = 2;

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            System.Console.WriteLine("Usage: Patcher <input Assembly-CSharp.dll> <output dll>");
            return ExitError;
        }
        string inputPath = args[0];
        string outputPath;
        if (args.Length >= 2)
        {
            outputPath = args[1];
        }
        else
        {
            // With only one argument, the patched assembly replaces the input.
            outputPath = inputPath;
        }

        AssemblyDefinition assembly = ReadAssembly(inputPath);
        if (assembly == null)
        {
            return ExitError;
        }

        int applied = ApplyFixes(assembly.MainModule);
        // `ApplyFixes` returns -1 when a fix failed. Nothing is written then, even if earlier
        // fixes had already changed the module in memory.
        if (applied < 0)
        {
            return ExitError;
        }

        if (applied == 0)
        {
            System.Console.WriteLine("All fixes are already present. Nothing written.");
            return ExitNothingToDo;
        }

        bool wrote = WriteAssembly(assembly, inputPath, outputPath);

        return wrote ? ExitWritten : ExitError;
    }

    /// <summary>
    /// All fixes work on the same module in this order, so each one sees the changes made by the
    /// fixes before it.
    /// </summary>
    private static System.Collections.Generic.List<IFix> AllFixes()
    {
        var fixes = new System.Collections.Generic.List<IFix>();
        fixes.Add(new YoutubersLifeFixes.Fixes.VenueUnlockFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.OpeningActVenueFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.TotalColorLookFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.NotificationWaitTimeFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.StationSelectFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.GuestAppearanceFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.RadiofyHoverFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.CollaboratorEditingFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.PublicConcertVenueFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.SubscriberAwardFix());
        fixes.Add(new YoutubersLifeFixes.Fixes.OverdueEventFix());
        return fixes;
    }

    private static AssemblyDefinition ReadAssembly(string inputPath)
    {
        // Resolve the game's other DLLs from the folder the input DLL sits in
        var resolver = new DefaultAssemblyResolver();
        // `CecilHelpers.FindReferencedType` resolves referenced DLLs through this resolver, so
        // they must sit in the input DLL's folder.
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(inputPath)));

        // ReadingMode.Immediate reads everything up front, before any of it is changed
        var parameters = new ReaderParameters();
        parameters.AssemblyResolver = resolver;
        parameters.ReadingMode = ReadingMode.Immediate;

        // Read the assembly from memory so the file itself isn't kept open and can be overwritten later
        try
        {
            // The whole file is copied into a MemoryStream, so no handle to the input stays open
            // when it is overwritten at the end.
            var source = new MemoryStream(File.ReadAllBytes(inputPath));
            return AssemblyDefinition.ReadAssembly(source, parameters);
        }
        catch (System.Exception e)
        {
            System.Console.WriteLine("[failed]  Could not read " + inputPath + ": " + e.Message);
            System.Console.WriteLine("Run this on the DLL inside YoutubersLife_Data/Managed, so the Unity DLLs next to it can be found.");
            return null;
        }
    }

    private static int ApplyFixes(ModuleDefinition module)
    {
        int applied = 0;

        foreach (IFix fix in AllFixes())
        {
            try
            {
                // False means the fix found its change already present, which is still counted as
                // success.
                bool changed = fix.Apply(module);
                System.Console.WriteLine((changed ? "[applied] " : "[already] ") + fix.Name);
                if (changed)
                {
                    applied = applied + 1;
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("[failed]  " + fix.Name + ": " + e.Message);
                System.Console.WriteLine("Nothing was written. The game version may differ from the one these fixes were made for.");
                
                // Stops at the first failing fix; any fixes after it are not tried.
                return -1;
            }
        }
        return applied;
    }

    private static bool WriteAssembly(AssemblyDefinition assembly, string inputPath, string outputPath)
    {
        var bytes = new MemoryStream();
        // The module is serialized to memory before any file is touched, so the output is written
        // in one `WriteAllBytes` call.
        assembly.Write(bytes);
        try
        {
            // Back up the original once when it is about to be overwritten, so a later run doesn't replace the backup with an already patched file
            bool overwritingInput = string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), System.StringComparison.OrdinalIgnoreCase);
            string backupPath = inputPath + ".bak";
            // The backup is made only when overwriting the input and no `.bak` exists yet, so a
            // run on an already patched file keeps the first backup.
            if (overwritingInput && !File.Exists(backupPath))
            {
                File.Copy(inputPath, backupPath);
                System.Console.WriteLine("Backed up the original to " + backupPath);
            }
            File.WriteAllBytes(outputPath, bytes.ToArray());
        }
        catch (IOException e)
        {
            // The game has the dll open (it locks it while running) - or the file is read-only
            System.Console.WriteLine("[failed]  Could not write " + outputPath + ": " + e.Message);
            System.Console.WriteLine("Close Youtubers Life first - the game locks this file while it's running. Nothing was changed.");
            return false;
        }
        catch (System.UnauthorizedAccessException e)
        {
            System.Console.WriteLine("[failed]  Could not write " + outputPath + ": " + e.Message);
            System.Console.WriteLine("Nothing was changed.");
            return false;
        }

        System.Console.WriteLine("Wrote " + outputPath);
        return true;
    }
}
