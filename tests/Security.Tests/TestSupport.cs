using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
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

    // A small web server of the test's own on 127.0.0.1, counting the requests of each path.
    public sealed class TestWeb : IDisposable
    {
        private readonly System.Net.Sockets.TcpListener listener;
        public readonly Dictionary<string, byte[]> Routes = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, int> hits = new Dictionary<string, int>();
        public readonly string Url;
        // A path whose answer promises more bytes than it sends.
        public string CutShort;
        // A path whose answer carries no length.
        public string NoLength;

        public TestWeb(int port)
        {
            Url = "http://127.0.0.1:" + port;
            listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => Answer(client));
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        private void Answer(System.Net.Sockets.TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    var reader = new StreamReader(stream);
                    string path = (reader.ReadLine() ?? "").Split(' ')[1];
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    lock (hits)
                        hits[path] = HitsOf(path) + 1;
                    bool found = Routes.TryGetValue(path, out byte[] body);
                    body = body ?? new byte[0];
                    byte[] head = System.Text.Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                        (path == NoLength ? "" : "\r\nContent-Length: " + (body.Length + (path == CutShort ? 100 : 0))) + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
                catch (Exception) { }
            }
        }

        public int HitsOf(string path)
        {
            lock (hits)
                return hits.TryGetValue(path, out int n) ? n : 0;
        }

        public void Dispose() { listener.Stop(); }
    }

    public static class Programs
    {
        // The programs take the application folder to end with a separator, as it does when they
        // run; the test runner's domain leaves it off, so it is put back once here.
        public static readonly string AppFolder = FixAppFolder();

        private static string FixAppFolder()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (!folder.EndsWith("/") && setup != null)
                ((AppDomainSetup)setup.GetValue(AppDomain.CurrentDomain)).ApplicationBase = folder + "/";
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        // A program's own build folder in this checkout.
        public static string BuildOf(string project)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(System.IO.Path.Combine(dir, "Security.sln")))
                dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
            return System.IO.Path.Combine(dir, project, "bin", "Debug");
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)), true);
        }

        // Ends the programs started from a folder (found by their command line).
        public static void KillStartedIn(string folder)
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (File.ReadAllText(System.IO.Path.Combine(proc, "cmdline")).Contains(folder))
                        Process.GetProcessById(int.Parse(System.IO.Path.GetFileName(proc))).Kill();
                }
                catch (Exception) { }
            }
        }

        private static readonly System.Collections.Concurrent.BlockingCollection<Action> windowWork = new System.Collections.Concurrent.BlockingCollection<Action>();
        private static Thread windowThread;

        // Runs a test's windows on the one thread that holds every test window, as a program's
        // main thread does: the window's sync context posts to the thread it was first made on.
        public static void OnOwnThread(Action body)
        {
            lock (windowWork)
            {
                if (windowThread == null)
                {
                    windowThread = new Thread(() => { foreach (Action work in windowWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
                    windowThread.SetApartmentState(ApartmentState.STA);
                    windowThread.Start();
                }
            }
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                windowWork.Add(() =>
                {
                    try { body(); }
                    catch (Exception e) { failure = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null)
                throw new Exception(failure.Message, failure);
        }

        // Runs xdotool's pointer moves and presses on the screen while the window thread takes its events.
        public static void Pointer(string commands)
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", commands) { UseShellExecute = false }))
                Assert.True(Private.WaitFor(() => xdotool.HasExited, 10000));
            Private.WaitFor(() => false, 300);
        }

        // Drags with a pointer button from a point of the form by (50, 30); gives how far the form moved.
        public static System.Drawing.Size Drag(System.Windows.Forms.Form form, System.Drawing.Point from, int button)
        {
            System.Drawing.Point start = form.Location, at = form.PointToScreen(from);
            Pointer($"mousemove {at.X} {at.Y} mousedown {button} sleep 0.2 mousemove {at.X + 25} {at.Y + 15} sleep 0.2 mousemove {at.X + 50} {at.Y + 30} sleep 0.2 mouseup {button}");
            return new System.Drawing.Size(form.Left - start.X, form.Top - start.Y);
        }

        public static void Click(System.Windows.Forms.Control control)
        {
            System.Drawing.Point at = control.PointToScreen(new System.Drawing.Point(control.Width / 2, control.Height / 2));
            Pointer($"mousemove {at.X} {at.Y} click 1");
        }

        // Whether a program has written this many whole lines to a log.
        public static bool HasLines(string file, int count)
        {
            try { return File.Exists(file) && File.ReadAllText(file).Split('\n').Length > count; }
            catch (IOException) { return false; }
        }

        // Closes the first message box with this caption once it shows, telling seen of it.
        public static Thread CloseBox(string caption, Action<string> seen)
        {
            // A quit that an earlier Application.Exit left on this thread would end the box at once:
            // dialogs are opened until one really shows.
            for (bool shown = false; !shown;)
            {
                using (var settle = new System.Windows.Forms.Form())
                {
                    settle.Shown += (s, e) => { shown = true; settle.Close(); };
                    settle.ShowDialog();
                }
            }
            var thread = new Thread(() =>
            {
                var clock = Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < 30000)
                {
                    try
                    {
                        foreach (System.Windows.Forms.Form open in System.Windows.Forms.Application.OpenForms)
                        {
                            if (open.Text == caption && open.GetType().Name.Contains("MessageBox"))
                            {
                                seen(open.Text);
                                open.BeginInvoke(new Action(open.Close));
                                return;
                            }
                        }
                    }
                    catch (InvalidOperationException) { }
                    Thread.Sleep(50);
                }
            });
            thread.Start();
            return thread;
        }
    }
}
