using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace CaltaZa
{
    /// <summary>
    /// Only one copy runs per user session, enforced by the named mutex below. CleanupOldSelf runs
    /// once this copy holds the mutex.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            // The using block keeps the mutex handle alive until the form closes. Without it the
            // mutex could be collected early and a second copy would start.
            using (Mutex single = new Mutex(true, "CaltaZa_SingleInstance_Mutex", out createdNew))
            {
                // A patcher that has just restarted itself after an update may still be closing,
                // so its mutex is waited for up to 5 s.
                if (!createdNew)
                {
                    try { createdNew = single.WaitOne(5000); }
                    catch (AbandonedMutexException) { createdNew = true; }
                }
                // createdNew is still false when another copy keeps running. This copy then
                // shows a notice and exits without opening the form.
                if (!createdNew)
                {
                    MessageBox.Show("Evnonix Patcher zaten çalışıyor.", "Evnonix",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Önceki sürümden kalan Patcher kopyaları (.old dosyalar dahil) temizlensin.
                CleanupOldSelf();

                // This raises the per-host connection limit from the framework's client default of
                // 2 to 16. It also skips the 100-Continue round trip on requests with a body.
                ServicePointManager.DefaultConnectionLimit = 16;
                ServicePointManager.Expect100Continue = false;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new PatcherForm(args));
            }
        }

        // Çalışan diğer Patcher süreçlerini durdur, kendini Patcher.exe adına kopyala
        // ve eski sürümden kalan .old dosyalarını sil.
        static void CleanupOldSelf()
        {
            // Every step here is best-effort: exceptions are swallowed, so startup always
            // continues.
            try
            {
                int myPid = Process.GetCurrentProcess().Id;
                string myPath = Application.ExecutablePath;
                string dir = AppDomain.CurrentDomain.BaseDirectory;

                // Çalışan diğer Patcher süreçlerini kapatmayı dene
                foreach (Process p in Process.GetProcesses())
                {
                    // Processes that cannot be read or killed, for example because access is
                    // denied or they already exited, fall into the empty catch and are skipped.
                    try
                    {
                        if (p.Id != myPid && string.Equals(p.ProcessName, "Patcher", StringComparison.OrdinalIgnoreCase))
                        {
                            p.Kill();
                            // Waits up to 2 s per killed process so its files are released before
                            // the copy below.
                            p.WaitForExit(2000);
                        }
                    }
                    catch { }
                }

                // Farklı bir adla çalışıyorsa kendini Patcher.exe olarak kopyala.
                try
                {
                    string neu = System.IO.Path.Combine(dir, "Patcher.exe");
                    // The copy is made only when running under another name. The comparison
                    // ignores case, as Windows paths do.
                    if (!string.Equals(myPath, neu, StringComparison.OrdinalIgnoreCase))
                    {
                        // Makes up to 6 attempts 250 ms apart (about 1.5 s), since the target may
                        // still be locked by a process just killed.
                        for (int i = 0; i < 6; i++)
                        {
                            try
                            {
                                if (System.IO.File.Exists(neu))
                                {
                                    // Clearing attributes lets Delete succeed on a read-only file.
                                    System.IO.File.SetAttributes(neu, System.IO.FileAttributes.Normal);
                                    System.IO.File.Delete(neu);
                                }
                                System.IO.File.Copy(myPath, neu, true);
                                break;
                            }
                            catch
                            {
                                Thread.Sleep(250);
                            }
                        }
                    }
                }
                catch { }

                // .old artıkları (Patcher.old.exe + eski Patcher.exe.old).
                string[] stale = new string[]
                {
                    System.IO.Path.Combine(dir, "Patcher.old.exe"),
                    System.IO.Path.Combine(dir, "Patcher.exe.old")
                };
                foreach (string f in stale)
                {
                    // Makes up to 10 tries 150 ms apart and stops as soon as the file is gone, so
                    // a missing file costs no wait.
                    for (int i = 0; i < 10 && System.IO.File.Exists(f); i++)
                    {
                        try { System.IO.File.Delete(f); break; }
                        catch { Thread.Sleep(150); }
                    }
                }
            }
            catch { }
        }
    }
}
