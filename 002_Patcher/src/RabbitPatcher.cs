/*
 * Runs Patcher.ps1 from the program's folder through a hidden PowerShell process and streams its
 * output and error lines into a read-only log. The play button is enabled only when the script
 * exits with code 0. An update starts when the form is first shown and on each click of the update
 * button. The busy flag blocks a second run and blocks closing while one is in progress. Process
 * events fire off the UI thread, so every UI change goes through BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal class RabbitPatcher : Form {
	private readonly TextBox log;
	private readonly Button play;
	private readonly Button update;
	private readonly Label status;
	private readonly ProgressBar progress;
	private Process running;
	private bool busy;

	/// <summary>
	/// The script, the client executable and both working directories all resolve against this base
	/// directory.
	/// </summary>
	private string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

	private RabbitPatcher() {
		log = new TextBox();
		play = new Button();
		update = new Button();
		status = new Label();
		progress = new ProgressBar();
		Text = "MimeNex - Patcher";
		ClientSize = new Size(570, 340);
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		BackColor = Color.FromArgb(15, 21, 33);
		ForeColor = Color.White;
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

		Label title = new Label {
			Text = "MimeNex",
			Font = new Font("Segoe UI", 24, FontStyle.Bold),
			AutoSize = true,
			Location = new Point(20, 16)
		};
		Controls.Add(title);

		status.Text = "Sprawdzanie aktualizacji...";
		status.SetBounds(22, 64, 520, 26);
		Controls.Add(status);

		log.Multiline = true;
		log.ReadOnly = true;
		log.ScrollBars = ScrollBars.Vertical;
		log.BackColor = Color.FromArgb(24, 32, 48);
		log.ForeColor = Color.Gainsboro;
		log.BorderStyle = BorderStyle.FixedSingle;
		log.SetBounds(22, 98, 526, 146);
		Controls.Add(log);

		progress.SetBounds(22, 255, 526, 10);
		Controls.Add(progress);

		update.Text = "Sprawdz aktualizacje";
		update.SetBounds(22, 285, 170, 34);
		update.Click += (s, e) => RunUpdate();
		Controls.Add(update);

		play.Text = "Graj";
		play.Enabled = false;
		play.SetBounds(378, 285, 170, 34);
		play.Click += (s, e) => {
			try {
				// The patcher closes only after the client starts; if starting fails, the message
				// is shown and the window stays open.
				Process.Start(new ProcessStartInfo(Path.Combine(Folder, "metin2client.exe")) { WorkingDirectory = Folder, UseShellExecute = true });
				Close();
			} catch (Exception ex) {
				MessageBox.Show(ex.Message);
			}
		};
		Controls.Add(play);

		Shown += (s, e) => RunUpdate();
		// Refusing to close while busy keeps the form from being disposed under a running update.
		FormClosing += (s, e) => { if (busy) { e.Cancel = true; MessageBox.Show("Poczekaj na zakonczenie aktualizacji.", "MimeNex"); } };
	}

	private void Append(string line) {
		// Redirected readers send null at end of stream, and BeginInvoke on a disposed form would
		// throw.
		if (line == null || IsDisposed) return;
		BeginInvoke(new Action(delegate { log.AppendText(line + Environment.NewLine); }));
	}

	private void RunUpdate() {
		if (busy) return;
		string script = Path.Combine(Folder, "Patcher.ps1");
		if (!File.Exists(script)) {
			status.Text = "Brak Patcher.ps1. Wypakuj cala paczke patchera.";
			return;
		}
		// The buttons stay disabled until the Exited handler or the catch block below restores
		// them.
		busy = true;
		play.Enabled = false;
		update.Enabled = false;
		progress.Style = ProgressBarStyle.Marquee;
		status.Text = "Pobieranie i sprawdzanie aktualizacji...";
		try {
			ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"") {
				WorkingDirectory = Folder,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			// Lets the script tell that it was started from this window.
			info.EnvironmentVariables["RABBIT_PATCHER_GUI"] = "1";
			running = new Process { StartInfo = info, EnableRaisingEvents = true };
			running.OutputDataReceived += (s, e) => Append(e.Data);
			running.ErrorDataReceived += (s, e) => Append(e.Data);
			running.Exited += (s, e) => {
				// Waiting with no timeout also drains the asynchronous output readers, so the last
				// log lines are queued before the final status.
				running.WaitForExit();
				int result = running.ExitCode;
				if (IsDisposed) return;
				BeginInvoke(new Action(delegate {
					busy = false;
					progress.Style = ProgressBarStyle.Blocks;
					// Exit code 0 fills the bar and enables play; any other code empties the bar
					// and leaves play off.
					progress.Value = result == 0 ? 100 : 0;
					update.Enabled = true;
					play.Enabled = result == 0;
					status.Text = result == 0 ? "Klient aktualny. Mozesz wejsc do gry." : "Aktualizacja nie powiodla sie. Sprawdz komunikat ponizej.";
					running.Dispose();
				}));
			};
			running.Start();
			// Asynchronous reading may only begin after Start, and the handlers are attached
			// before it.
			running.BeginOutputReadLine();
			running.BeginErrorReadLine();
		} catch (Exception ex) {
			// When the start fails, busy is reset and update is re-enabled, but play stays
			// disabled.
			busy = false;
			update.Enabled = true;
			progress.Style = ProgressBarStyle.Blocks;
			status.Text = ex.Message;
		}
	}

	[STAThread]
	private static int Main(string[] args) {
		// With --check no window opens; the exit code is 0 if Patcher.ps1 is beside the executable
		// and 1 if it is not.
		if (args.Length > 0 && args[0] == "--check") {
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Patcher.ps1");
			return File.Exists(script) ? 0 : 1;
		}
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.Run(new RabbitPatcher());
		return 0;
	}
}
