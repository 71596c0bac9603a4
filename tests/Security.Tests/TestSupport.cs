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
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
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

namespace Security.Tests
{
    using System.Diagnostics;
    using System.Reflection;
    using System.Threading;

    // Reaches a form's own fields and handlers, as its events do.
    public static class Private
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, All).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, All).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            try { return type.GetMethod(name, All).Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds)
                    return false;
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }

        // Copies a program's build output from the test folder into a game folder.
        public static void CopyBeside(string folder, params string[] files)
        {
            foreach (string file in files)
                File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), System.IO.Path.Combine(folder, file), true);
        }
    }
}
