using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // A fresh folder for one test, removed afterwards.
    public sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sec-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        public string this[string name] { get { return System.IO.Path.Combine(Path, name); } }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public static class Run
    {
        // Runs a program's entry point with its console output captured.
        public static string Console(Func<int> main, out int code)
        {
            var previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try { code = main(); }
            finally { System.Console.SetOut(previous); }
            return writer.ToString();
        }
    }
}
