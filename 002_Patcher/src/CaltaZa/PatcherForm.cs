/*
 * A borderless launcher window that keeps the game's files in step with an HTTP patch server and
 * edits the game's config file before launch. The constructor resolves the server host, loads the
 * config through GameConfig, builds four tab panels and fills their controls from that config.
 * When the form is first shown, a thread-pool probe of the channel port updates the status badge,
 * and a background thread runs PatchWorker: it reads the manifest, may replace and restart the
 * launcher itself, hashes local files (with a size and write-time cache), downloads mismatches to
 * temp files and swaps them in. Worker threads reach the controls only through UI, which posts to
 * the form thread and drops updates once isClosing is set; isPatching keeps two passes from
 * overlapping. After a successful pass the start button is enabled and, if auto-start is checked
 * and no settings tab was opened, the game is launched and the launcher closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CaltaZa
{
    /// <summary>
    /// Evnonix Grafik Arayüzü & Ayarlarla Entegre Oyun Launcher'ı
    /// </summary>
    public class PatcherForm : Form
    {
        /// <summary>
        /// Fallback host, used only when ResolveHost finds neither a --server argument nor a usable
        /// line in the server IP file.
        /// </summary>
        private const string DefaultHost = "203.0.113.10";
        /// <summary>
        /// HTTP port of the patch server; DownloadManifest fetches "/manifest" and FileUrl builds
        /// "/f/..." URLs on it.
        /// </summary>
        private const int Port = 8085;
        /// <summary>
        /// TCP port touched only by CheckServerStatusAsync, to time a connection for the status
        /// badge; no data is exchanged on it.
        /// </summary>
        private const int Ch1Port = 11765;
        /// <summary>
        /// Executable launched by OnStartClicked and matched by KillRunningGame; both resolve it
        /// against baseDir, and OnStartClicked falls back to a second file name when this one is
        /// missing.
        /// </summary>
        private const string DefaultGameExe = "Metin2Client_src.exe";
        /// <summary>
        /// Read by ResolveHost at startup and, after a successful pass, created with the current
        /// host if it does not already exist.
        /// </summary>
        private const string ServerIpFile = "server_ip.txt";
        private const string Metin2CfgFileName = "metin2.cfg";

        /// <summary>
        /// Hash cache stored next to the launcher, one "relativePath|size|writeTimeTicks|md5" line
        /// per file; LoadCache and SaveCache read and write this format, and a forced verify
        /// deletes the file.
        /// </summary>
        private const string CacheFileName = "patcher_cache.txt";
        /// <summary>
        /// The first manifest line must equal this text after trimming, or DownloadManifest rejects
        /// the whole response.
        /// </summary>
        private const string ManifestHeader = "AVES2PATCH 1";
        /// <summary>
        /// A manifest entry with this path (compared without case) starts a self-update and is then
        /// dropped from the normal file list.
        /// </summary>
        private const string SelfName = "Patcher.exe";
        /// <summary>
        /// Name the running launcher is renamed to during a self-update; an existing file of this
        /// name is deleted first.
        /// </summary>
        private const string OldSelfName = "Patcher.old.exe";

        /// <summary>
        /// Resolved once in the constructor and then read from the worker, the probe thread and
        /// every URL builder.
        /// </summary>
        private string host = DefaultHost;
        /// <summary>
        /// Only ever set here, so it always holds the default executable name.
        /// </summary>
        private string gameExe = DefaultGameExe;
        /// <summary>
        /// Directory of the running executable; every relative game path, the cache, the config and
        /// the logs resolve against it.
        /// </summary>
        private string baseDir;
        /// <summary>
        /// Never null after the constructor; reused when a self-update starts the new launcher so
        /// it gets the same arguments.
        /// </summary>
        private string[] cmdArgs;
        /// <summary>
        /// Filled from the config file in the constructor, changed by ApplyControlsToConfigAndSave,
        /// and written back on save, preset or launch.
        /// </summary>
        private GameConfig gameCfg = new GameConfig();

        // Custom Premium Assets (Compiled as Embedded Resources)
        private Image bgImage;
        /// <summary>
        /// Stays null when the embedded resource is missing; the logo PictureBox then shows
        /// nothing.
        /// </summary>
        private Image logoImage;

        // Navigation & Layout UI States
        private int activeTab = 0;
        /// <summary>
        /// Parallel arrays indexed by tab number 0 to 3; BuildUI fills both before SwitchTab
        /// touches them, and SwitchTab styles and shows the pair with the chosen index.
        /// </summary>
        private Button[] navButtons = new Button[4];
        private Panel[] tabPanels = new Panel[4];

        // Single-Page Dashboard Controls
        private Label lblServerBadge;
        /// <summary>
        /// Checked by default; EnableStart reads it to decide whether the game launches by itself
        /// after a successful pass.
        /// </summary>
        private CheckBox chkAutoStart;

        // Flag to ensure auto-start is cancelled if user switches tabs or clicks settings
        private bool userInteractedWithSettings = false;
        /// <summary>
        /// The status, file and speed labels, together with the progress bar, are written from the
        /// worker thread only through SetStatus, which posts to the UI thread.
        /// </summary>
        private Label lblStatus;
        private Label lblCurrentFile;
        private Label lblSpeed;
        private ModernProgressBar progressBar;
        private Button btnStart;
        private Button btnSaveSettings;
        private Button btnVerifyFiles;

        // Advanced Metin2 Configuration Controls
        private ComboBox cmbResolution;
        private ComboBox cmbWindowMode;
        private ComboBox cmbFrequency;
        private ComboBox cmbFpsLimit;
        private ComboBox cmbShadow;
        private ComboBox cmbTiling;
        private ComboBox cmbGamma;

        /// <summary>
        /// Track bar ranges and their config scaling: FOV 30–60 degrees as is, stone scale 45–200
        /// as is, object distance 256–856 times 100, shop range and music 0–100 divided by 100,
        /// effect volume 0–5 as is.
        /// </summary>
        private TrackBar trkFov;
        private Label lblFovVal;
        private TrackBar trkStoneScale;
        private Label lblStoneScaleVal;
        private CheckBox chkEffectHide;
        private CheckBox chkDogMode;
        private CheckBox chkHidePets;
        private CheckBox chkHideMounts;
        private CheckBox chkHideShamans;
        private CheckBox chkHideBuff;

        private CheckBox chkMaskTree;
        private CheckBox chkMaskWater;
        private CheckBox chkMaskCloud;
        private CheckBox chkMaskObject;

        private ComboBox cmbVisibility;
        private TrackBar trkObjectDist;
        private Label lblObjectDistVal;
        private TrackBar trkShopRange;
        private Label lblShopRangeVal;

        private CheckBox chkNightMode;
        private CheckBox chkFogMode;
        private CheckBox chkSnowMode;
        private CheckBox chkSnowTexture;
        private CheckBox chkDesertTexture;
        private CheckBox chkShowDamage;
        private CheckBox chkShowKritik;
        private CheckBox chkShowRenderTarget;
        private CheckBox chkShowMobLevel;
        private CheckBox chkShowMobAiFlag;
        private CheckBox chkAlwaysViewName;
        private CheckBox chkViewChat;
        private CheckBox chkShowMoneyLog;
        private CheckBox chkAutoPickup;
        private CheckBox chkSoftwareCursor;

        private TrackBar trkMusicVol;
        private Label lblMusicVolVal;
        private TrackBar trkVoiceVol;
        private Label lblVoiceVolVal;

        /// <summary>
        /// Volatile because the worker thread clears isPatching in its finally block while the UI
        /// thread tests it, and the FormClosing handler sets isClosing while worker loops poll it.
        /// </summary>
        private volatile bool isPatching = false;
        private volatile bool isClosing = false;
        /// <summary>
        /// Empty except during the 2.8 second window ShowToast gives each message.
        /// </summary>
        private Label lblSaveToast;

        // Pencere Sürükleme
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        /// <summary>
        /// Used only by DragForm together with ReleaseCapture so a press on the form, title, badge
        /// or logo moves the borderless window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// These three kernel calls let KillRunningGame read the full executable path of a process
        /// so it can tell this install's game from others with the same process name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Lets the designer or a caller build the form without arguments; it behaves like an empty
        /// command line.
        /// </summary>
        public PatcherForm() : this(new string[0]) { }

        public PatcherForm(string[] args)
        {
            // baseDir must be set before ResolveHost, which reads the server IP file from it, and
            // host must be resolved before BuildUI, which shows it in the file label.
            cmdArgs = args ?? new string[0];
            baseDir = Path.GetDirectoryName(Application.ExecutablePath);
            // Loads images and the config before BuildUI, because the logo box takes logoImage at
            // construction and PopulateControlsFromConfig needs both the loaded config and the
            // built controls.
            host = ResolveHost(cmdArgs);
            LoadEmbeddedResources();

            // Oyun ayarlarını metin2.cfg'den oku
            gameCfg.Load(Path.Combine(baseDir, Metin2CfgFileName));

            BuildUI();
            PopulateControlsFromConfig();

            // Açılışta arka planda sunucu durumunu test et ve otomatik olarak yamayı başlat
            Shown += delegate(object sender, EventArgs e)
            {
                // Both calls return at once: the probe runs on the thread pool and the patch on
                // its own background thread; false keeps the hash cache, so unchanged files are
                // not rehashed.
                CheckServerStatusAsync();
                StartPatchAsync(false);
            };

            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Set before the window goes away so worker loops stop and UI drops any further
                // posted updates.
                isClosing = true;
            };
        }

        /// <summary>
        /// Picks the host from three sources in order: the argument after "--server", the first
        /// usable line of the server IP file in baseDir, then DefaultHost; a failure in either of
        /// the first two only moves on to the next.
        /// </summary>
        private string ResolveHost(string[] args)
        {
            // 1. Komut satırı argümanı
            try
            {
                // The bound i + 1 < Length guarantees a value follows; a trailing "--server" with
                // nothing after it is ignored, and {"--server", " gamehost "} gives "gamehost".
                for (int i = 0; i + 1 < args.Length; i++)
                {
                    if (args[i] == "--server")
                    {
                        return args[i + 1].Trim();
                    }
                }
            }
            catch { }

            // 2. server_ip.txt dosyası (Simgeden çalıştırılan kullanıcılar için en yeni ve güncel IP)
            try
            {
                string ipFile = Path.Combine(baseDir, ServerIpFile);
                if (File.Exists(ipFile))
                {
                    // The first non-blank line that is not the loopback literal wins; a file
                    // holding only blank or loopback lines falls through to the default.
                    foreach (string line in File.ReadAllLines(ipFile))
                    {
                        string val = line.Trim();
                        if (val.Length > 0 && val != "127.0.0.1")
                        {
                            return val;
                        }
                    }
                }
            }
            catch { }

            // 3. Varsayılan IP
            return DefaultHost;
        }

        /// <summary>
        /// Looks up two manifest resources by the exact names "bg.jpg" and "logo.png"; a missing
        /// one leaves its field null (OnPaint then draws a gradient), and any decode error leaves
        /// both as they were.
        /// </summary>
        private void LoadEmbeddedResources()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                Stream bgStream = asm.GetManifestResourceStream("bg.jpg");
                if (bgStream != null)
                {
                    bgImage = Image.FromStream(bgStream);
                }

                Stream logoStream = asm.GetManifestResourceStream("logo.png");
                if (logoStream != null)
                {
                    logoImage = Image.FromStream(logoStream);
                }
            }
            catch { }
        }

        // =====================================================================
        //  PENCERE SÜRÜKLEME & UI DRAWING ENGINE
        // =====================================================================

        private void DragForm(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag; releasing capture first and then sending the
            // message hands the move to Windows, which tracks the mouse until release.
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, 0xA1, 0x2, 0);
            }
        }

        /// <summary>
        /// Paints the window chrome in layers: background image or gradient, a translucent dark
        /// overlay over everything, then the sidebar, top bar (38 px) and bottom bar (92 px) with
        /// gold lines and a frame; controls are placed to fit inside these bands.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // Modern Arka Plan Gradyanı & Görsel Katmanı
            if (bgImage != null)
            {
                g.DrawImage(bgImage, new Rectangle(0, 0, this.Width, this.Height));
            }
            else
            {
                // Premium Dark Graphite (Gri) Arka Plan Gradyanı
                using (LinearGradientBrush bg = new LinearGradientBrush(
                    this.ClientRectangle, Color.FromArgb(14, 17, 26), Color.FromArgb(25, 29, 42), 45f))
                {
                    g.FillRectangle(bg, this.ClientRectangle);
                }
            }

            // Full Form Overlay to ensure text readability
            using (SolidBrush overlay = new SolidBrush(Color.FromArgb(175, 10, 12, 18)))
            {
                g.FillRectangle(overlay, this.ClientRectangle);
            }

            // Sol Menü Paneli (Glassmorphism)
            using (SolidBrush sideBrush = new SolidBrush(Color.FromArgb(215, 13, 15, 23)))
            {
                // The sidebar spans from below the top bar to above the bottom bar; with the
                // 920×560 borderless window that is 560 − 38 − 92 = 430 px tall and 220 px wide.
                g.FillRectangle(sideBrush, new Rectangle(0, 38, 220, this.Height - 38 - 92));
            }
            using (Pen sidePen = new Pen(Color.FromArgb(70, 212, 168, 67), 1f))
            {
                g.DrawLine(sidePen, 220, 38, 220, this.Height - 92);
            }

            // Üst Bar
            using (SolidBrush topBrush = new SolidBrush(Color.FromArgb(230, 11, 13, 20)))
            {
                g.FillRectangle(topBrush, new Rectangle(0, 0, this.Width, 38));
            }
            using (Pen borderPen = new Pen(Color.FromArgb(90, 212, 168, 67), 1f))
            {
                g.DrawLine(borderPen, 0, 38, this.Width, 38);
            }

            // Alt Bar
            using (SolidBrush botBrush = new SolidBrush(Color.FromArgb(238, 11, 13, 20)))
            {
                g.FillRectangle(botBrush, new Rectangle(0, this.Height - 92, this.Width, 92));
            }
            using (Pen bPen = new Pen(Color.FromArgb(110, 212, 168, 67), 1f))
            {
                g.DrawLine(bPen, 0, this.Height - 92, this.Width, this.Height - 92);
            }

            // Pencere çerçevesi
            using (Pen fPen = new Pen(Color.FromArgb(160, 195, 150, 55), 1.5f))
            {
                // Width − 1 and Height − 1 keep the right and bottom frame edges inside the
                // window, since DrawRectangle paints one pixel beyond those coordinates.
                g.DrawRectangle(fPen, new Rectangle(0, 0, this.Width - 1, this.Height - 1));
            }
        }

        // =====================================================================
        //  EXTENSIVE GRAPHICAL INTERFACE COMPONENTS BUILDER
        // =====================================================================

        private void BuildUI()
        {
            // Pencere
            Text = "Evnonix - Yeni Nesil Launcher & Ayar Merkezi";
            // These sizes match OnPaint's bands: the bottom bar starts at 560 − 92 = 468, just
            // above the status label at y 476, and the sidebar ends at x 220 where the tab panels
            // begin at 234.
            ClientSize = new Size(920, 560);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(14, 16, 22);
            ForeColor = Color.FromArgb(235, 235, 240);
            DoubleBuffered = true;

            // Only the form surface and the controls that also get this handler (title, badge,
            // logo) start a drag; buttons, combos and panels do not.
            MouseDown += new MouseEventHandler(DragForm);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Logo ve Başlık Alanı
            Label titleLabel = new Label
            {
                Text = "◆  EVNONIX OFFICIAL LAUNCHER  •  55-120 YENİ NESİL MACERA",
                Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
                ForeColor = Color.FromArgb(225, 190, 95),
                BackColor = Color.Transparent,
                Location = new Point(16, 10),
                Size = new Size(460, 20)
            };
            titleLabel.MouseDown += new MouseEventHandler(DragForm);
            Controls.Add(titleLabel);

            // Online Durum Rozeti
            lblServerBadge = new Label
            {
                Text = "● SUNUCU KONTROL EDİLİYOR...",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(230, 195, 80),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(520, 9),
                Size = new Size(305, 20)
            };
            lblServerBadge.MouseDown += DragForm;
            Controls.Add(lblServerBadge);

            // Pencere Kontrol Butonları
            Button btnMin = CreateWindowButton("—", new Point(844, 5), Color.FromArgb(40, 46, 62));
            btnMin.Click += delegate { this.WindowState = FormWindowState.Minimized; };
            Controls.Add(btnMin);

            Button btnClose = CreateWindowButton("✕", new Point(880, 5), Color.FromArgb(145, 38, 38));
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);

            // Sol Menü Logo
            PictureBox logoBox = new PictureBox
            {
                Location = new Point(18, 46),
                Size = new Size(184, 115),
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = logoImage
            };
            logoBox.MouseDown += new MouseEventHandler(DragForm);
            Controls.Add(logoBox);

            // Sekmeler (Navigasyon Menüsü)
            string[] tabTexts = { "◆  Ana Sayfa && Durum", "◈  Ekran && Grafik", "▲  Performans && FPS", "★  Atmosfer && Oynanış" };
            // Tab texts use "&&" because Button and Label treat a single "&" as a mnemonic marker;
            // "&&" shows one ampersand.
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared by all
                // iterations; capturing i would leave every handler seeing 4 and indexing past the
                // arrays.
                int idx = i;
                Button b = new Button
                {
                    Text = tabTexts[i],
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(12, 0, 0, 0),
                    Location = new Point(14, 170 + (i * 46)),
                    Size = new Size(192, 38),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 1;
                b.Click += delegate { SwitchTab(idx); };
                navButtons[i] = b;
                Controls.Add(b);
            }

            // Dosyaları Doğrula Butonu
            btnVerifyFiles = new Button
            {
                Text = "↻ Dosyaları Doğrula / Yenile",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(14, 366),
                Size = new Size(192, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 31, 44),
                ForeColor = Color.FromArgb(215, 220, 230),
                Cursor = Cursors.Hand
            };
            btnVerifyFiles.FlatAppearance.BorderColor = Color.FromArgb(70, 80, 105);
            // The guard keeps a click during a running pass from doing anything; forceVerify =
            // true also deletes the hash cache so every file is hashed again.
            btnVerifyFiles.Click += delegate { if (!isPatching) StartPatchAsync(true); };
            Controls.Add(btnVerifyFiles);

            // Otomatik Başlatma Onay Kutusu (Sol Menü altında)
            chkAutoStart = new CheckBox
            {
                Text = "Güncelleme bitince başlat",
                Font = new Font("Segoe UI", 8.2f, FontStyle.Regular),
                ForeColor = Color.FromArgb(185, 192, 205),
                BackColor = Color.Transparent,
                Location = new Point(16, 412),
                Size = new Size(190, 24),
                Checked = true
            };
            Controls.Add(chkAutoStart);

            // Sohbet Tarzı Şık Bir Kaydedildi Bildirimi (Toast Label)
            lblSaveToast = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(95, 235, 135),
                BackColor = Color.Transparent,
                Location = new Point(14, 440),
                Size = new Size(192, 22),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblSaveToast);

            // 4 Ana Sekme Paneli (Dinamik Kart Yerleşimi)
            for (int i = 0; i < 4; i++)
            {
                // All four panels share one position and size; only Visible differs, and only
                // panel 0 starts visible.
                Panel p = new Panel
                {
                    Location = new Point(234, 48),
                    Size = new Size(672, 408),
                    BackColor = Color.FromArgb(195, 16, 19, 28),
                    Visible = (i == 0)
                };
                p.Paint += DrawCardBorder;
                tabPanels[i] = p;
                Controls.Add(p);
            }

            // These builders create the fields PopulateControlsFromConfig reads, so they must run
            // before it in the constructor.
            BuildTabHome(tabPanels[0]);
            BuildTabDisplay(tabPanels[1]);
            BuildTabPerformance(tabPanels[2]);
            BuildTabGameplay(tabPanels[3]);

            // Alt Panel İlerleme Çubuğu ve Mesajları
            lblStatus = new Label
            {
                Text = "Sunucuya bağlanılıyor...",
                Font = new Font("Segoe UI", 9.8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 225, 165),
                BackColor = Color.Transparent,
                Location = new Point(20, 476),
                Size = new Size(390, 20)
            };
            Controls.Add(lblStatus);

            lblSpeed = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(130, 215, 250),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(415, 476),
                Size = new Size(155, 20)
            };
            Controls.Add(lblSpeed);

            // Value is in permille (0–1000) as SetStatus passes it; OverlayText is the percentage
            // shown on the bar.
            progressBar = new ModernProgressBar
            {
                Location = new Point(20, 500),
                Size = new Size(550, 24),
                Value = 0,
                OverlayText = "%0"
            };
            Controls.Add(progressBar);

            lblCurrentFile = new Label
            {
                Text = "Sunucu: " + host,
                Font = new Font("Segoe UI", 8.2f, FontStyle.Regular),
                ForeColor = Color.FromArgb(155, 162, 178),
                BackColor = Color.Transparent,
                Location = new Point(20, 528),
                Size = new Size(550, 18)
            };
            Controls.Add(lblCurrentFile);

            // Kaydet Butonu
            btnSaveSettings = new Button
            {
                Text = "✔ AYARLARI\nKAYDET",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(584, 482),
                Size = new Size(118, 60),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(32, 42, 62),
                ForeColor = Color.FromArgb(225, 200, 125),
                Cursor = Cursors.Hand
            };
            btnSaveSettings.FlatAppearance.BorderColor = Color.FromArgb(165, 130, 55);
            // The toast reports the result of the save itself: false comes from GameConfig.Save or
            // from any exception while copying control values.
            btnSaveSettings.Click += delegate
            {
                ShowToast(ApplyControlsToConfigAndSave() ? "✔ Ayarlar kaydedildi!" : "✖ Ayarlar kaydedilemedi!");
            };
            Controls.Add(btnSaveSettings);

            // Başlat Butonu
            btnStart = new Button
            {
                Text = "◆ OYUNA BAŞLA",
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                Location = new Point(712, 482),
                Size = new Size(192, 60),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 48, 58),
                ForeColor = Color.FromArgb(160, 160, 170),
                Enabled = false,
                Cursor = Cursors.Hand
            };
            // The start button begins disabled and grey; EnableStart or the worker's error paths
            // switch it to gold and enable it.
            btnStart.FlatAppearance.BorderColor = Color.FromArgb(215, 170, 65);
            btnStart.FlatAppearance.BorderSize = 1;
            btnStart.Click += OnStartClicked;
            Controls.Add(btnStart);

            // Styles the navigation buttons for the first time; index 0 does not set
            // userInteractedWithSettings, so auto-start stays possible.
            SwitchTab(0);
        }

        /// <summary>
        /// Shared Paint handler for every card panel: a 1 px gold outline just inside the sender's
        /// bounds.
        /// </summary>
        private void DrawCardBorder(object sender, PaintEventArgs e)
        {
            Control c = (Control)sender;
            using (Pen p = new Pen(Color.FromArgb(75, 205, 165, 65), 1f))
            {
                e.Graphics.DrawRectangle(p, 0, 0, c.Width - 1, c.Height - 1);
            }
        }

        /// <summary>
        /// Builds the flat minimize and close buttons; hoverColor is only the mouse-over
        /// background, and TabStop false keeps them out of keyboard focus order.
        /// </summary>
        private Button CreateWindowButton(string text, Point loc, Color hoverColor)
        {
            Button b = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = loc,
                Size = new Size(30, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(24, 28, 38),
                ForeColor = Color.FromArgb(220, 220, 225),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = hoverColor;
            return b;
        }

        /// <summary>
        /// Shows the panel with index idx and hides the rest, restyles the navigation buttons, and
        /// sets userInteractedWithSettings for any tab other than 0; the flag is never cleared, so
        /// opening any settings tab cancels auto-start for the rest of the session.
        /// </summary>
        private void SwitchTab(int idx)
        {
            activeTab = idx;

            // Sekme değiştirildiğinde otomatik başlatmayı iptal et
            if (idx != 0) userInteractedWithSettings = true;

            // Expects idx in 0 to 3; larger values would hide every panel and give no button the
            // active style.
            for (int i = 0; i < 4; i++)
            {
                tabPanels[i].Visible = (i == idx);
                if (i == idx)
                {
                    navButtons[i].BackColor = Color.FromArgb(185, 140, 42);
                    navButtons[i].ForeColor = Color.FromArgb(15, 15, 20);
                    navButtons[i].FlatAppearance.BorderColor = Color.FromArgb(245, 210, 110);
                }
                else
                {
                    navButtons[i].BackColor = Color.FromArgb(22, 26, 38);
                    navButtons[i].ForeColor = Color.FromArgb(210, 215, 225);
                    navButtons[i].FlatAppearance.BorderColor = Color.FromArgb(50, 58, 78);
                }
            }
        }

        // ------------------- SEKME 1: ANA SAYFA & DURUM -------------------
        private void BuildTabHome(Panel p)
        {
            Label title = new Label
            {
                Text = "EVNONIX  •  YENİ NESİL 55-120 FARM && SAVAŞ DÜNYASI",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 205, 95),
                BackColor = Color.Transparent,
                Location = new Point(20, 16),
                Size = new Size(630, 28)
            };
            p.Controls.Add(title);

            Label desc = new Label
            {
                Text = "Oyun dosyalarınız otomatik olarak doğrulanır ve güncellenir. Sol menüden oyuna girmeden önce tüm grafik,\nFPS optimizasyonu, kamera açısı (FOV), Metin taşı boyutu ve atmosfer ayarlarınızı özelleştirebilirsiniz.",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
                ForeColor = Color.FromArgb(195, 202, 215),
                BackColor = Color.Transparent,
                Location = new Point(20, 46),
                Size = new Size(630, 38)
            };
            p.Controls.Add(desc);

            AddInfoCard(p, new Rectangle(20, 96, 202, 185), "★ HAKİM LONCA SİSTEMİ",
                "Lonca Anıtı'nı fetheden Hakim Lonca üyeleri başlarının üzerinde özel Kral Tacı simgesi taşır ve:\n\n• +%10 Canavarlara Karşı Güç\n• +%10 Metin Taşlarına Karşı Güç\n• +%20 Metin && Boss Drop Şansı\nkazanır!");

            AddInfoCard(p, new Rectangle(235, 96, 202, 185), "▲ YÜKSEK FPS MOTORU",
                "220 FPS'e kadar kare hızı desteği, Köpek Modu, Efekt/Pet/Binek/Ağaç gizleme, geniş Kamera Açısı (FOV) ve Metin Taşı Boyutu büyütme özelliklerini sol menüdeki 'Performans && FPS' sekmesinden hemen ayarlayın!");

            AddInfoCard(p, new Rectangle(450, 96, 202, 185), "◆ REBIRTH && DERECE",
                "Karakterinizin Rebirth kademesi [R], Şampiyon seviyesi ve kalkan/kılıç/ateş rozetleri yeni nesil ikonlarla karakter üzerinde gösterilir. İsim karışıklığı olmadan tüm güç kademelerinizi sergileyin!");

            Panel quickPanel = new Panel
            {
                Location = new Point(20, 296),
                Size = new Size(632, 92),
                BackColor = Color.FromArgb(24, 28, 40)
            };
            quickPanel.Paint += DrawCardBorder;
            p.Controls.Add(quickPanel);

            Label qTitle = new Label
            {
                Text = "◈ HIZLI OYUN VE PERFORMANS KISAYOLLARI",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(235, 195, 90),
                Location = new Point(14, 10),
                Size = new Size(400, 20)
            };
            quickPanel.Controls.Add(qTitle);

            // Opening the display tab from here also sets userInteractedWithSettings, since it
            // goes through SwitchTab(1).
            Button btnQuickRes = CreateActionButton("◈ Çözünürlük && FOV Ayarla", new Point(14, 38), new Size(192, 38));
            btnQuickRes.Click += delegate { SwitchTab(1); };
            quickPanel.Controls.Add(btnQuickRes);

            Button btnQuickFps = CreateActionButton("▲ Maksimum FPS Modu Aç", new Point(220, 38), new Size(192, 38));
            // Applies and saves preset 0, then opens the performance tab, which also turns off
            // auto-start for this session.
            btnQuickFps.Click += delegate
            {
                ApplyPreset(0);
                SwitchTab(2);
                ShowToast("▲ Maksimum FPS profili uygulandı!");
            };
            quickPanel.Controls.Add(btnQuickFps);

            // Truncates the three log files in baseDir rather than deleting them; missing files
            // are skipped.
            Button btnQuickClean = CreateActionButton("↻ Log && Önbellek Temizle", new Point(426, 38), new Size(192, 38));
            btnQuickClean.Click += delegate { CleanTempAndLogs(); ShowToast("✔ Geçici log dosyaları temizlendi!"); };
            quickPanel.Controls.Add(btnQuickClean);
        }

        /// <summary>
        /// Adds a bordered card to parent with a title line and a body label filling the rest: for
        /// a 202×185 card the body is 178 px wide and 185 − 46 = 139 px tall.
        /// </summary>
        private void AddInfoCard(Panel parent, Rectangle bounds, string title, string body)
        {
            Panel card = new Panel
            {
                Bounds = bounds,
                BackColor = Color.FromArgb(24, 28, 40)
            };
            card.Paint += DrawCardBorder;

            Label tLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 198, 85),
                Location = new Point(12, 12),
                Size = new Size(bounds.Width - 24, 22)
            };
            card.Controls.Add(tLabel);

            Label cLabel = new Label
            {
                Text = body,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(200, 206, 218),
                Location = new Point(12, 38),
                Size = new Size(bounds.Width - 24, bounds.Height - 46)
            };
            card.Controls.Add(cLabel);

            parent.Controls.Add(card);
        }

        /// <summary>
        /// Shared look for the quick-action and preset buttons; callers attach their own Click
        /// handlers.
        /// </summary>
        private Button CreateActionButton(string text, Point loc, Size sz)
        {
            Button b = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                Location = loc,
                Size = sz,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 40, 56),
                ForeColor = Color.FromArgb(230, 232, 240),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(110, 90, 45);
            return b;
        }

        // ------------------- SEKME 2: EKRAN & GRAFİK & KAMERA -------------------
        private void BuildTabDisplay(Panel p)
        {
            // Üst Başlık
            AddSectionHeader(p, "◈ EKRAN, ÇÖZÜNÜRLÜK VE KAMERA AYARLARI",
                "Çözünürlük, ekran modu, FPS limiti, kamera bakış açısı (FOV) ve Metin taşı büyüklüğünü buradan ayarlayabilirsiniz.", 18, 14);

            // Sol Sütun Seçenekleri
            AddFieldLabel(p, "Ekran Çözünürlüğü:", 20, 66);
            // Items are "WIDTHxHEIGHT" strings; ApplyControlsToConfigAndSave splits the selected
            // one on 'x' to get the numbers back.
            cmbResolution = CreateCombo(p, 175, 62, 150);
            string[] resList = { "2560x1440", "1920x1080", "1680x1050", "1600x900", "1440x900", "1366x768", "1280x1024", "1280x960", "1280x720", "1024x768" };
            cmbResolution.Items.AddRange(resList);

            AddFieldLabel(p, "Görüntüleme Modu:", 20, 108);
            cmbWindowMode = CreateCombo(p, 175, 104, 150);
            // Index 0 is windowed and 1 full screen; the config stores the opposite sense as
            // Windowed (1 for index 0, 0 for index 1).
            cmbWindowMode.Items.AddRange(new object[] { "Pencere Modu", "Tam Ekran" });

            AddFieldLabel(p, "Yenileme Hızı (Hz):", 20, 150);
            cmbFrequency = CreateCombo(p, 175, 146, 150);
            // Items are "N Hz"; saving strips "Hz" and parses N, and a config rate not in the list
            // is appended by PopulateControlsFromConfig.
            cmbFrequency.Items.AddRange(new object[] { "60 Hz", "75 Hz", "120 Hz", "144 Hz", "165 Hz", "240 Hz" });

            AddFieldLabel(p, "Maksimum FPS Limiti:", 20, 192);
            cmbFpsLimit = CreateCombo(p, 175, 188, 150);
            // The index (0–6), not the FPS number, is what gets stored as FrameValue, so the order
            // of this list is the mapping.
            cmbFpsLimit.Items.AddRange(new object[] { "30 FPS", "60 FPS", "90 FPS", "120 FPS", "150 FPS", "180 FPS", "220 FPS (Maks)" });

            // Sağ Sütun Seçenekleri
            AddFieldLabel(p, "Gölge Kalitesi:", 350, 66);
            cmbShadow = CreateCombo(p, 495, 62, 155);
            // The shadow index 0–5 is stored directly as ShadowLevel, matching the leading digit
            // of each item.
            cmbShadow.Items.AddRange(new object[] {
                "0 - Kapalı (En Yüksek FPS)", "1 - Sadece Zemin", "2 - Zemin + Karakter",
                "3 - Tümü (Düşük)", "4 - Tümü (Orta)", "5 - Tümü (Yüksek)" });

            AddFieldLabel(p, "Grafik İşleme (Tiling):", 350, 108);
            cmbTiling = CreateCombo(p, 495, 104, 155);
            cmbTiling.Items.AddRange(new object[] { "Otomatik", "CPU (İşlemci)", "GPU (Ekran Kartı)" });

            AddFieldLabel(p, "Ekran Parlaklığı (Gamma):", 350, 150);
            cmbGamma = CreateCombo(p, 495, 146, 155);
            // Gamma items are 1–5; the config holds index + 1.
            cmbGamma.Items.AddRange(new object[] { "1 (Koyu)", "2", "3 (Standart)", "4", "5 (Parlak)" });

            // Kamera ve Metin Taşı Ölçeği Kartı
            Panel camPanel = new Panel
            {
                Location = new Point(20, 240),
                Size = new Size(630, 148),
                BackColor = Color.FromArgb(24, 28, 40)
            };
            camPanel.Paint += DrawCardBorder;
            p.Controls.Add(camPanel);

            AddFieldLabel(camPanel, "▸ Kamera Bakış Açısı (FOV):", 16, 22);
            lblFovVal = CreateValueLabel(camPanel, "30°", 550, 22);
            // CreateTrackBar takes parent, x, y, width, minimum, maximum and start value; FOV runs
            // 30–60 starting at 30.
            trkFov = CreateTrackBar(camPanel, 230, 16, 310, 30, 60, 30);
            // Keeps the value label in step whenever the slider changes, including changes made by
            // presets and by PopulateControlsFromConfig.
            trkFov.ValueChanged += delegate { lblFovVal.Text = trkFov.Value.ToString() + "°"; };

            AddFieldLabel(camPanel, "▸ Metin Taşı Boyutu (Ölçek):", 16, 82);
            lblStoneScaleVal = CreateValueLabel(camPanel, "%100", 550, 82);
            trkStoneScale = CreateTrackBar(camPanel, 230, 76, 310, 45, 200, 100);
            trkStoneScale.ValueChanged += delegate { lblStoneScaleVal.Text = "%" + trkStoneScale.Value.ToString(); };
        }

        // ------------------- SEKME 3: PERFORMANS & GİZLEME & OPTİMİZASYON -------------------
        private void BuildTabPerformance(Panel p)
        {
            // Üst Başlık
            AddSectionHeader(p, "▲ PERFORMANS, GİZLEME VE FPS OPTİMİZASYONU",
                "Kalabalık metin/boss alanlarında maksimum akıcılık için efektleri, petleri, binekleri ve çevre objelerini gizleyebilirsiniz.", 18, 12);

            // Hızlı Preset Butonları
            Button btnLow = CreateActionButton("▲ Maksimum FPS (Farm)", new Point(20, 56), new Size(202, 34));
            // Presets save right away through ApplyPreset, so the toast appears whether or not the
            // save succeeded.
            btnLow.Click += delegate { ApplyPreset(0); ShowToast("▲ Maksimum FPS profili seçildi!"); };
            p.Controls.Add(btnLow);

            Button btnMed = CreateActionButton("★ Dengeli (Önerilen)", new Point(234, 56), new Size(202, 34));
            btnMed.Click += delegate { ApplyPreset(1); ShowToast("★ Dengeli profil seçildi!"); };
            p.Controls.Add(btnMed);

            Button btnHigh = CreateActionButton("◆ Ultra Kalite (Sinematik)", new Point(448, 56), new Size(202, 34));
            btnHigh.Click += delegate { ApplyPreset(2); ShowToast("◆ Ultra Kalite profili seçildi!"); };
            p.Controls.Add(btnHigh);

            // Grup 1: Efekt ve Zorluk Oranı Gizlemeleri
            chkEffectHide = CreateCheck(p, "Efektleri Gizle (Yüksek FPS Artışı)", 24, 104);
            chkDogMode = CreateCheck(p, "Köpek Modu (Tüm Canavarlar Yabani Köpek)", 24, 134);
            chkHidePets = CreateCheck(p, "Petleri Gizle", 24, 164);
            chkHideMounts = CreateCheck(p, "Binekleri Gizle", 24, 194);
            chkHideShamans = CreateCheck(p, "Yardımcı Şamanları Gizle", 24, 224);

            // Grup 2: Yerleştirme Objeleri ve Buff Gizleme
            chkHideBuff = CreateCheck(p, "Buff / Beceri Efektlerini Gizle", 350, 104);
            chkMaskTree = CreateCheck(p, "Haritadaki Ağaçları Gizle", 350, 134);
            chkMaskWater = CreateCheck(p, "Su / Deniz Efektlerini Gizle", 350, 164);
            chkMaskCloud = CreateCheck(p, "Gökyüzü Bulutlarını Gizle", 350, 194);
            chkMaskObject = CreateCheck(p, "Harita Yapı / Objelerini Gizle", 350, 224);

            // Sliders Kartı
            Panel rangePanel = new Panel
            {
                Location = new Point(20, 260),
                Size = new Size(630, 132),
                BackColor = Color.FromArgb(24, 28, 40)
            };
            rangePanel.Paint += DrawCardBorder;
            p.Controls.Add(rangePanel);

            AddFieldLabel(rangePanel, "Görüş Mesafesi:", 16, 16);
            cmbVisibility = CreateCombo(rangePanel, 150, 12, 135);
            // Index 0–3 maps to config Visibility 1–4.
            cmbVisibility.Items.AddRange(new object[] { "1 - Yakın", "2 - Orta", "3 - Uzak", "4 - Çok Uzak" });

            AddFieldLabel(rangePanel, "Pazar İsim Mesafesi:", 310, 16);
            lblShopRangeVal = CreateValueLabel(rangePanel, "%100", 560, 16);
            // Shop range is shown in percent 0–100 and stored as a float fraction 0–1.
            trkShopRange = CreateTrackBar(rangePanel, 445, 12, 110, 0, 100, 100);
            trkShopRange.ValueChanged += delegate { lblShopRangeVal.Text = "%" + trkShopRange.Value.ToString(); };

            AddFieldLabel(rangePanel, "Harita Obje Çizim Mesafesi:", 16, 74);
            lblObjectDistVal = CreateValueLabel(rangePanel, "25600", 545, 74);
            // The slider works in hundreds: 256–856 covers config distances 25600–85600, and the
            // label shows value × 100.
            trkObjectDist = CreateTrackBar(rangePanel, 210, 68, 325, 256, 856, 256);
            trkObjectDist.ValueChanged += delegate
            {
                lblObjectDistVal.Text = (trkObjectDist.Value * 100).ToString();
            };
        }

        // ------------------- SEKME 4: OYNANIŞ & ATMOSFER & SES -------------------
        private void BuildTabGameplay(Panel p)
        {
            // Üst Başlık
            AddSectionHeader(p, "★ ATMOSFER, OYNANIŞ VE SES AYARLARI",
                "Gece/kar/çöl atmosferini, hasar yazılarını, eşya önizlemeyi (RenderTarget), otomatik toplamayı ve ses seviyesini yönetin.", 18, 12);

            // Atmosfer & Doku Seçenekleri
            Label atmTitle = new Label
            {
                Text = "◈ ÇEVRE VE ZEMİN DOKUSU",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 198, 85),
                Location = new Point(22, 58),
                Size = new Size(260, 20)
            };
            p.Controls.Add(atmTitle);

            chkNightMode = CreateCheck(p, "Gece Modu (Karanlık Atmosfer)", 24, 84);
            chkFogMode = CreateCheck(p, "Sis Modu Açık", 24, 114);
            chkSnowMode = CreateCheck(p, "Kar Yağışı Efektleri", 24, 144);
            chkSnowTexture = CreateCheck(p, "Karlı Zemin Dokusu", 24, 174);
            chkDesertTexture = CreateCheck(p, "Çöl Zemin Dokusu", 24, 204);
            chkSoftwareCursor = CreateCheck(p, "Yazılım Fare İmleci Kullan", 24, 234);

            // Oyun Arayüzü ve Hasar Seçenekleri
            Label uiTitle = new Label
            {
                Text = "◆ OYNANIŞ VE ARAYÜZ GÖSTERGELERİ",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 198, 85),
                Location = new Point(340, 58),
                Size = new Size(300, 20)
            };
            p.Controls.Add(uiTitle);

            chkShowDamage = CreateCheck(p, "Hasar Sayılarını Göster (Damage)", 342, 84);
            chkShowKritik = CreateCheck(p, "Kritik / Delici Vuruş Efektini Göster", 342, 112);
            chkShowRenderTarget = CreateCheck(p, "Eşya Önizleme (RenderTarget) Göster", 342, 140);
            chkShowMobLevel = CreateCheck(p, "Canavar Seviyelerini Göster", 342, 168);
            chkShowMobAiFlag = CreateCheck(p, "Agresif Canavar (*) İşaretini Göster", 342, 196);
            chkAlwaysViewName = CreateCheck(p, "Tüm İsimleri Her Zaman Göster", 342, 224);
            chkViewChat = CreateCheck(p, "Sohbet Satırlarını Göster", 342, 252);
            chkShowMoneyLog = CreateCheck(p, "Yang Kazanım Bilgisini Göster", 342, 280);
            chkAutoPickup = CreateCheck(p, "Otomatik Eşya Toplama Açık", 24, 264);

            // Ses Slider Kartı
            Panel audioPanel = new Panel
            {
                Location = new Point(20, 312),
                Size = new Size(630, 80),
                BackColor = Color.FromArgb(24, 28, 40)
            };
            audioPanel.Paint += DrawCardBorder;
            p.Controls.Add(audioPanel);

            AddFieldLabel(audioPanel, "▸ Müzik Sesi:", 16, 28);
            lblMusicVolVal = CreateValueLabel(audioPanel, "%0", 255, 28);
            // Music 0–100 percent maps to a 0–1 float; the effect slider below is a 0–5 step value
            // stored as is.
            trkMusicVol = CreateTrackBar(audioPanel, 115, 22, 135, 0, 100, 0);
            trkMusicVol.ValueChanged += delegate { lblMusicVolVal.Text = "%" + trkMusicVol.Value.ToString(); };

            AddFieldLabel(audioPanel, "▸ Efekt Sesi:", 330, 28);
            lblVoiceVolVal = CreateValueLabel(audioPanel, "0 / 5", 565, 28);
            trkVoiceVol = CreateTrackBar(audioPanel, 430, 22, 130, 0, 5, 0);
            trkVoiceVol.ValueChanged += delegate { lblVoiceVolVal.Text = trkVoiceVol.Value.ToString() + " / 5"; };
        }

        // --- YARDIMCI ÇİZİM VE KONTROL ÜRETİCİLERİ ---

        private void AddSectionHeader(Panel p, string title, string subtitle, int x, int y)
        {
            // Adds a bold title at (x, y) and a smaller subtitle 22 px lower, both 630 px wide to
            // match the tab panels.
            Label tLabel = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 11.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 202, 90),
                Location = new Point(x, y),
                Size = new Size(630, 22)
            };
            p.Controls.Add(tLabel);

            Label sLabel = new Label
            {
                Text = subtitle,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(180, 188, 205),
                Location = new Point(x, y + 22),
                Size = new Size(630, 18)
            };
            p.Controls.Add(sLabel);
        }

        /// <summary>
        /// AutoSize lets each field label size itself to its text, so the fixed x of the control
        /// beside it must leave room.
        /// </summary>
        private void AddFieldLabel(Control p, string text, int x, int y)
        {
            Label l = new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(215, 220, 232),
                Location = new Point(x, y),
                AutoSize = true
            };
            p.Controls.Add(l);
        }

        private Label CreateValueLabel(Control p, string text, int x, int y)
        {
            Label l = new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 202, 90),
                Location = new Point(x, y),
                Size = new Size(65, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            p.Controls.Add(l);
            return l;
        }

        private ComboBox CreateCombo(Control p, int x, int y, int w)
        {
            // DropDownList allows only listed items, which is why PopulateControlsFromConfig adds
            // config values missing from the lists before selecting them.
            ComboBox c = new ComboBox
            {
                Location = new Point(x, y),
                Size = new Size(w, 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                BackColor = Color.FromArgb(28, 33, 46),
                ForeColor = Color.FromArgb(235, 238, 245),
                FlatStyle = FlatStyle.Flat
            };
            p.Controls.Add(c);
            return c;
        }

        private CheckBox CreateCheck(Control p, string text, int x, int y)
        {
            CheckBox k = new CheckBox
            {
                Text = text,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
                ForeColor = Color.FromArgb(220, 225, 235),
                BackColor = Color.Transparent,
                Location = new Point(x, y),
                Size = new Size(295, 24),
                Cursor = Cursors.Hand
            };
            p.Controls.Add(k);
            return k;
        }

        private TrackBar CreateTrackBar(Control p, int x, int y, int w, int min, int max, int val)
        {
            // Value is clamped to [min, max] because TrackBar throws when Value is set outside its
            // range; the initializer sets Minimum and Maximum first, in that order.
            TrackBar t = new TrackBar
            {
                Location = new Point(x, y),
                Size = new Size(w, 32),
                Minimum = min,
                Maximum = max,
                Value = Math.Min(max, Math.Max(min, val)),
                TickStyle = TickStyle.None,
                AutoSize = false,
                BackColor = Color.FromArgb(24, 28, 40)
            };
            p.Controls.Add(t);
            return t;
        }

        // ------------------- UYGULAMA & CONFIG MANIPULATION -------------------

        private void PopulateControlsFromConfig()
        {
            // Builds "WxH" from the config; a resolution not in the list is inserted at the top so
            // it can be selected, e.g. 1920×1200 becomes item 0.
            string currentRes = string.Format("{0}x{1}", gameCfg.Width, gameCfg.Height);
            if (!cmbResolution.Items.Contains(currentRes)) cmbResolution.Items.Insert(0, currentRes);
            cmbResolution.SelectedItem = currentRes;

            // Any non-zero Windowed selects index 0 (windowed); only 0 selects full screen.
            cmbWindowMode.SelectedIndex = (gameCfg.Windowed != 0) ? 0 : 1;

            string currentHz = gameCfg.Frequency.ToString() + " Hz";
            // An unlisted rate such as 100 Hz is appended at the end of the list before being
            // selected.
            if (!cmbFrequency.Items.Contains(currentHz)) cmbFrequency.Items.Add(currentHz);
            cmbFrequency.SelectedItem = currentHz;

            // Out-of-range config values are clamped to a valid index, e.g. FrameValue 9 selects
            // index 6 and −1 selects 0.
            cmbFpsLimit.SelectedIndex = Math.Min(6, Math.Max(0, gameCfg.FrameValue));
            cmbShadow.SelectedIndex = Math.Min(5, Math.Max(0, gameCfg.ShadowLevel));
            cmbTiling.SelectedIndex = Math.Min(2, Math.Max(0, gameCfg.SoftwareTiling));
            // Config gamma 1–5 maps to index 0–4; 0 or less selects 0 and above 5 selects 4.
            cmbGamma.SelectedIndex = Math.Min(4, Math.Max(0, gameCfg.Gamma - 1));

            // The float FOV is rounded and then clamped to the slider's 30–60 range, e.g. 45.6
            // becomes 46 and 75 becomes 60.
            int roundedFov = (int)Math.Round(gameCfg.FieldOfView);
            trkFov.Value = Math.Min(60, Math.Max(30, roundedFov));
            lblFovVal.Text = trkFov.Value.ToString() + "°";

            trkStoneScale.Value = Math.Min(200, Math.Max(45, gameCfg.StoneScale));
            lblStoneScaleVal.Text = "%" + trkStoneScale.Value.ToString();

            chkEffectHide.Checked = (gameCfg.EffectHideMode != 0);
            chkDogMode.Checked = (gameCfg.DogModeOn != 0);
            chkHidePets.Checked = (gameCfg.HidePets != 0);
            chkHideMounts.Checked = (gameCfg.HideMounts != 0);
            chkHideShamans.Checked = (gameCfg.HideShaman != 0);
            chkHideBuff.Checked = (gameCfg.HideBuff != 0);
            chkMaskTree.Checked = (gameCfg.GraphicMaskTree != 0);
            chkMaskWater.Checked = (gameCfg.GraphicMaskWater != 0);
            chkMaskCloud.Checked = (gameCfg.GraphicMaskCloud != 0);
            chkMaskObject.Checked = (gameCfg.GraphicMaskObject != 0);

            cmbVisibility.SelectedIndex = Math.Min(3, Math.Max(0, gameCfg.Visibility - 1));

            // The fraction is clamped to 0–1 before scaling, e.g. 0.35 becomes 35 and 1.4 becomes
            // 100, so the slider value is always in range.
            int roundedShopRange = (int)Math.Round(Math.Min(1f, Math.Max(0f, gameCfg.ShopNamesRange)) * 100f);
            trkShopRange.Value = roundedShopRange;
            lblShopRangeVal.Text = "%" + roundedShopRange.ToString();

            // Divides by 100 and clamps, e.g. a config value of 25000 gives 250, which is clamped
            // to 256 and shown as 25600; the next save then writes 25600.
            int roundedObjDist = (int)Math.Round(gameCfg.ObjectDist / 100f);
            trkObjectDist.Value = Math.Min(856, Math.Max(256, roundedObjDist));
            lblObjectDistVal.Text = (trkObjectDist.Value * 100).ToString();

            chkNightMode.Checked = (gameCfg.NightMode != 0);
            chkFogMode.Checked = (gameCfg.FogModeOn != 0);
            chkSnowMode.Checked = (gameCfg.SnowModeOn != 0);
            chkSnowTexture.Checked = (gameCfg.SnowTexturesMode != 0);
            chkDesertTexture.Checked = (gameCfg.DesertTexturesMode != 0);
            chkSoftwareCursor.Checked = (gameCfg.SoftwareCursor != 0);
            chkShowDamage.Checked = (gameCfg.ShowDamage != 0);
            chkShowKritik.Checked = (gameCfg.ShowKritik != 0);
            chkShowRenderTarget.Checked = (gameCfg.ShowRenderTarget != 0);
            chkShowMobLevel.Checked = (gameCfg.ShowMobLevel != 0);
            chkShowMobAiFlag.Checked = (gameCfg.ShowMobAiFlag != 0);
            chkAlwaysViewName.Checked = (gameCfg.AlwaysViewName != 0);
            chkViewChat.Checked = (gameCfg.ViewChat != 0);
            chkShowMoneyLog.Checked = (gameCfg.ShowMoneyLog != 0);
            chkAutoPickup.Checked = (gameCfg.AutoPickup != 0);

            // Same clamping and scaling as shop range: 0.42 becomes 42.
            int roundedMusic = (int)Math.Round(Math.Min(1f, Math.Max(0f, gameCfg.MusicVolume)) * 100f);
            trkMusicVol.Value = roundedMusic;
            lblMusicVolVal.Text = "%" + roundedMusic.ToString();
            trkVoiceVol.Value = Math.Min(5, Math.Max(0, gameCfg.VoiceVolume));
            lblVoiceVolVal.Text = trkVoiceVol.Value.ToString() + " / 5";
        }

        /// <summary>
        /// Sets a fixed group of controls for preset 0, 1 or 2 and saves at once; other preset
        /// numbers change nothing but still save. Presets 0 and 1 leave the object-mask box as it
        /// is, while preset 2 clears it.
        /// </summary>
        private void ApplyPreset(int preset)
        {
            if (preset == 0)
            {
                // MAKSİMUM FPS (FARM)
                cmbFpsLimit.SelectedIndex = 6; // 220 FPS
                cmbShadow.SelectedIndex = 0;   // Kapalı
                chkEffectHide.Checked = true;
                chkDogMode.Checked = true;     // Hızlı oyna / Köpek Modu
                chkHidePets.Checked = true;
                chkHideMounts.Checked = true;
                chkHideShamans.Checked = true;
                chkHideBuff.Checked = true;
                chkMaskTree.Checked = true;    // Ağaç Gizle
                chkMaskWater.Checked = true;
                chkMaskCloud.Checked = true;
                // 20 on the shop slider is a 0.2 range; 256 on the distance slider is the minimum,
                // stored as 25600.
                trkShopRange.Value = 20;
                trkObjectDist.Value = 256;
            }
            else if (preset == 1)
            {
                // DENGELİ (ÖNERİLEN)
                cmbFpsLimit.SelectedIndex = 4; // 150 FPS
                cmbShadow.SelectedIndex = 2;   // Karakter ve Zemin
                chkEffectHide.Checked = false;
                chkDogMode.Checked = false;
                chkHidePets.Checked = true;
                chkHideMounts.Checked = false;
                chkHideShamans.Checked = false;
                chkHideBuff.Checked = false;
                chkMaskTree.Checked = false;
                chkMaskWater.Checked = false;
                chkMaskCloud.Checked = false;
                trkShopRange.Value = 60;
                // 450 on the distance slider is stored as 45000.
                trkObjectDist.Value = 450;
            }
            else if (preset == 2)
            {
                // ULTRA KALİTE (SİNEMATİK)
                cmbFpsLimit.SelectedIndex = 6; // 220 FPS
                cmbShadow.SelectedIndex = 5;   // Tümü Yüksek
                chkEffectHide.Checked = false;
                chkDogMode.Checked = false;
                chkHidePets.Checked = false;
                chkHideMounts.Checked = false;
                chkHideShamans.Checked = false;
                chkHideBuff.Checked = false;
                chkMaskTree.Checked = false;
                chkMaskWater.Checked = false;
                chkMaskCloud.Checked = false;
                chkMaskObject.Checked = false;
                trkShopRange.Value = 100;
                trkObjectDist.Value = 856;
            }

            // The save result is not checked here; callers show their toast regardless.
            ApplyControlsToConfigAndSave();
        }

        /// <summary>
        /// Copies every control into gameCfg using the reverse of PopulateControlsFromConfig's
        /// mapping and writes the config file; returns Save's result, or false if anything throws
        /// along the way.
        /// </summary>
        private bool ApplyControlsToConfigAndSave()
        {
            try
            {
                // Çözünürlük ayrıştırma
                if (cmbResolution.SelectedItem != null)
                {
                    string resStr = cmbResolution.SelectedItem.ToString();
                    string[] parts = resStr.Split('x');
                    if (parts.Length == 2)
                    {
                        // int.TryParse writes its out field even on failure, leaving 0; items are
                        // either from the fixed list or built as "WxH" from the config, so both
                        // parts parse.
                        int.TryParse(parts[0], out gameCfg.Width);
                        int.TryParse(parts[1], out gameCfg.Height);
                    }
                }

                // Index 1 (full screen) stores 0; index 0, or no selection (−1), stores 1.
                gameCfg.Windowed = (cmbWindowMode.SelectedIndex == 1) ? 0 : 1;

                if (cmbFrequency.SelectedItem != null)
                {
                    string hzStr = cmbFrequency.SelectedItem.ToString().Replace("Hz", "").Trim();
                    int.TryParse(hzStr, out gameCfg.Frequency);
                }

                // Math.Max(0, …) turns an empty selection (−1) into index 0 instead of storing −1.
                gameCfg.FrameValue = Math.Max(0, cmbFpsLimit.SelectedIndex);
                gameCfg.ShadowLevel = Math.Max(0, cmbShadow.SelectedIndex);
                gameCfg.SoftwareTiling = Math.Max(0, cmbTiling.SelectedIndex);
                // Gamma index 0–4 is stored as 1–5; with no selection the floor keeps it at 1.
                gameCfg.Gamma = Math.Max(1, cmbGamma.SelectedIndex + 1);
                gameCfg.FieldOfView = trkFov.Value;
                gameCfg.StoneScale = trkStoneScale.Value;

                gameCfg.EffectHideMode = chkEffectHide.Checked ? 1 : 0;
                gameCfg.DogModeOn = chkDogMode.Checked ? 1 : 0;
                gameCfg.HidePets = chkHidePets.Checked ? 1 : 0;
                gameCfg.HideMounts = chkHideMounts.Checked ? 1 : 0;
                gameCfg.HideShaman = chkHideShamans.Checked ? 1 : 0;
                gameCfg.HideBuff = chkHideBuff.Checked ? 1 : 0;

                gameCfg.GraphicMaskTree = chkMaskTree.Checked ? 1 : 0;
                gameCfg.GraphicMaskWater = chkMaskWater.Checked ? 1 : 0;
                gameCfg.GraphicMaskCloud = chkMaskCloud.Checked ? 1 : 0;
                gameCfg.GraphicMaskObject = chkMaskObject.Checked ? 1 : 0;

                gameCfg.Visibility = Math.Max(1, cmbVisibility.SelectedIndex + 1);
                // E.g. slider 60 is stored as 0.6f; the object distance below turns 450 into
                // 45000f.
                gameCfg.ShopNamesRange = trkShopRange.Value / 100f;
                gameCfg.ObjectDist = trkObjectDist.Value * 100f;

                gameCfg.NightMode = chkNightMode.Checked ? 1 : 0;
                gameCfg.FogModeOn = chkFogMode.Checked ? 1 : 0;
                gameCfg.SnowModeOn = chkSnowMode.Checked ? 1 : 0;
                gameCfg.SnowTexturesMode = chkSnowTexture.Checked ? 1 : 0;
                gameCfg.DesertTexturesMode = chkDesertTexture.Checked ? 1 : 0;
                gameCfg.SoftwareCursor = chkSoftwareCursor.Checked ? 1 : 0;
                gameCfg.ShowDamage = chkShowDamage.Checked ? 1 : 0;
                gameCfg.ShowKritik = chkShowKritik.Checked ? 1 : 0;
                gameCfg.ShowRenderTarget = chkShowRenderTarget.Checked ? 1 : 0;
                gameCfg.ShowMobLevel = chkShowMobLevel.Checked ? 1 : 0;
                gameCfg.ShowMobAiFlag = chkShowMobAiFlag.Checked ? 1 : 0;
                gameCfg.AlwaysViewName = chkAlwaysViewName.Checked ? 1 : 0;
                gameCfg.ViewChat = chkViewChat.Checked ? 1 : 0;
                gameCfg.ShowMoneyLog = chkShowMoneyLog.Checked ? 1 : 0;
                gameCfg.AutoPickup = chkAutoPickup.Checked ? 1 : 0;

                gameCfg.MusicVolume = trkMusicVol.Value / 100f;
                gameCfg.VoiceVolume = trkVoiceVol.Value;

                // The file is written to baseDir under the fixed config name, the same path the
                // constructor loaded from.
                return gameCfg.Save(Path.Combine(baseDir, Metin2CfgFileName));
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows msg in the toast label and starts a one-shot WinForms timer, which ticks on the UI
        /// thread after 2.8 s, disposes itself and clears the label unless the form is already
        /// disposed.
        /// </summary>
        private void ShowToast(string msg)
        {
            lblSaveToast.Text = msg;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 2800;
            t.Tick += delegate
            {
                t.Stop();
                t.Dispose();
                if (!IsDisposed)
                {
                    lblSaveToast.Text = "";
                }
            };
            t.Start();
        }

        /// <summary>
        /// Empties three log files in baseDir; each truncation failure is ignored on its own, so
        /// one locked file does not stop the others.
        /// </summary>
        private void CleanTempAndLogs()
        {
            try
            {
                string[] logFiles = { "syserr.txt", "syslog.txt", "packet_info.txt" };
                foreach (string f in logFiles)
                {
                    string path = Path.Combine(baseDir, f);
                    if (File.Exists(path))
                    {
                        try { File.WriteAllText(path, ""); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// On a thread-pool thread, times a TCP connect to host on the channel port with a 2.5 s
        /// limit; on success the badge shows the elapsed milliseconds in green, otherwise (timeout,
        /// refusal or exception) it shows the host in blue.
        /// </summary>
        private void CheckServerStatusAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        // BeginConnect with a bounded WaitOne keeps the wait at 2.5 s; the using
                        // block disposes the client on either outcome.
                        IAsyncResult result = client.BeginConnect(host, Ch1Port, null, null);
                        bool success = result.AsyncWaitHandle.WaitOne(2500);
                        sw.Stop();
                        if (success && client.Connected)
                        {
                            UI(delegate
                            {
                                lblServerBadge.Text = string.Format("● SUNUCU AKTİF  |  CH1 AÇIK ({0} ms)", sw.ElapsedMilliseconds);
                                lblServerBadge.ForeColor = Color.FromArgb(95, 235, 135);
                            });
                            // Returning here skips the fallback badge update below.
                            return;
                        }
                    }
                }
                catch { }

                UI(delegate
                {
                    lblServerBadge.Text = "● SUNUCU AKTİF (" + host + ")";
                    lblServerBadge.ForeColor = Color.FromArgb(120, 210, 250);
                });
            });
        }

        /// <summary>
        /// Called only on the UI thread (Shown handler and verify button), so the test-and-set of
        /// isPatching cannot race with itself; the worker clears it when done. Greys out and
        /// disables the start and verify buttons until the pass reports back.
        /// </summary>
        private void StartPatchAsync(bool forceVerify)
        {
            if (isPatching) return;
            isPatching = true;
            btnStart.Enabled = false;
            btnStart.BackColor = Color.FromArgb(45, 48, 58);
            btnStart.ForeColor = Color.FromArgb(160, 160, 170);
            btnVerifyFiles.Enabled = false;
            lblStatus.ForeColor = Color.FromArgb(245, 225, 165);

            if (forceVerify)
            {
                try
                {
                    // Deleting the cache makes LocalMd5 hash every existing file instead of
                    // trusting stored size and write-time matches.
                    string cachePath = Path.Combine(baseDir, CacheFileName);
                    if (File.Exists(cachePath)) File.Delete(cachePath);
                }
                catch { }
            }

            // A background thread does not keep the process alive once the form closes.
            Thread t = new Thread(PatchWorker);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs a on the UI thread: BeginInvoke posts it without blocking the worker, while calls
        /// already on the UI thread run it inline; nothing runs once closing has started, and an
        /// invoke failure (such as a handle already gone) is swallowed.
        /// </summary>
        private void UI(Action a)
        {
            if (isClosing || IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch { }
        }

        /// <summary>
        /// Posts a partial status update: a null string leaves that label unchanged and a negative
        /// permille leaves the bar alone; otherwise the value is clamped to 0–1000 and shown as a
        /// percent with one decimal, e.g. 537 becomes "%53.7".
        /// </summary>
        private void SetStatus(string status, string file, string speed, int permille)
        {
            UI(delegate
            {
                if (status != null) lblStatus.Text = status;
                if (file != null) lblCurrentFile.Text = file;
                if (speed != null) lblSpeed.Text = speed;
                if (permille >= 0)
                {
                    int v = Math.Max(0, Math.Min(1000, permille));
                    progressBar.Value = v;
                    progressBar.OverlayText = string.Format("%{0:0.0}", v / 10.0);
                    progressBar.Invalidate();
                }
            });
        }

        /// <summary>
        /// Builds a request with no proxy and no keep-alive; Timeout (20 s) covers getting the
        /// response and ReadWriteTimeout (90 s) covers each read from the response stream.
        /// </summary>
        private HttpWebRequest MakeRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.Proxy = null;
            req.KeepAlive = false;
            req.Timeout = 20000;
            req.ReadWriteTimeout = 90000;
            return req;
        }

        /// <summary>
        /// Escapes each path segment separately so '/' stays a separator, e.g. "data/my file.bin"
        /// becomes ".../f/data/my%20file.bin".
        /// </summary>
        private string FileUrl(string relPath)
        {
            string[] segs = relPath.Split('/');
            for (int i = 0; i < segs.Length; i++)
            {
                segs[i] = Uri.EscapeDataString(segs[i]);
            }
            return "http://" + host + ":" + Port.ToString(CultureInfo.InvariantCulture) + "/f/" + string.Join("/", segs);
        }

        /// <summary>
        /// Runs one patch pass on its own thread: scanning fills 0–150 permille of the bar and
        /// downloading fills 150–1000. On success it enables start; a network failure and any other
        /// error each show a message but still let the user start the game; isPatching is cleared
        /// on every exit.
        /// </summary>
        private void PatchWorker()
        {
            try
            {
                SetStatus("Sunucuya bağlanılıyor...", "Sunucu: " + host, "", 0);
                List<ManifestEntry> server = DownloadManifest();

                // Looks for the launcher's own entry by path, compared without case.
                ManifestEntry selfEntry = server.Find(delegate(ManifestEntry e)
                {
                    return string.Equals(e.RelativePath, SelfName, StringComparison.OrdinalIgnoreCase);
                });
                if (selfEntry != null)
                {
                    // True means a new launcher was started and this form asked to close, so the
                    // pass ends without enabling start; false removes the entry so it is not
                    // checked as an ordinary file.
                    if (UpdateSelf(selfEntry)) return;
                    server.Remove(selfEntry);
                }

                // Keys compare without case, matching how Windows treats the paths.
                Dictionary<string, CacheEntry> cache = LoadCache();
                List<ManifestEntry> toDownload = new List<ManifestEntry>();
                long totalBytes = 0;
                for (int i = 0; i < server.Count; i++)
                {
                    if (isClosing) return;
                    ManifestEntry e = server[i];
                    // Scan progress grows to 150 permille, e.g. with 40 files the 20th gives 20 ×
                    // 150 / 40 = 75; the multiplication is done in long and the divisor is at
                    // least 1.
                    int scanPermille = (int)(((long)(i + 1) * 150) / Math.Max(1, server.Count));
                    SetStatus(string.Format("Dosyalar kontrol ediliyor ({0}/{1})...", i + 1, server.Count), e.RelativePath, "", scanPermille);

                    // Manifest paths use '/', so they are turned into Windows separators before
                    // joining with baseDir.
                    string localPath = Path.Combine(baseDir, e.RelativePath.Replace('/', '\\'));
                    FileInfo fi = new FileInfo(localPath);
                    // A missing file or a size mismatch short-circuits before hashing; only files
                    // of the right size are hashed, and LocalMd5 may answer from the cache.
                    bool upToDate = fi.Exists && fi.Length == e.Size && LocalMd5(e.RelativePath, localPath, fi, cache) == e.Md5;
                    if (!upToDate)
                    {
                        toDownload.Add(e);
                        totalBytes += e.Size;
                    }
                }
                // Saved after the scan so hashes computed here survive even if a download below
                // fails.
                SaveCache(cache);

                if (toDownload.Count > 0)
                {
                    // The game is stopped only when at least one file needs replacing.
                    KillRunningGame();

                    // started and doneBytes are shared across files, so the speed shown is the
                    // average over the whole download phase.
                    long doneBytes = 0;
                    DateTime started = DateTime.UtcNow;
                    for (int i = 0; i < toDownload.Count; i++)
                    {
                        if (isClosing) return;
                        ManifestEntry e = toDownload[i];
                        string status = string.Format("İndiriliyor ({0}/{1}): {2}", i + 1, toDownload.Count, Path.GetFileName(e.RelativePath));

                        string localPath = Path.Combine(baseDir, e.RelativePath.Replace('/', '\\'));
                        string tempPath = localPath + ".patchtmp";

                        // Up to five attempts per file, with the temp file deleted after each
                        // failure and waits of 500, 1000, 1500 and 2000 ms between them; the fifth
                        // failure throws an IOException that ends the pass.
                        int attempt = 1;
                        while (true)
                        {
                            try
                            {
                                DownloadTo(e, tempPath, doneBytes, totalBytes, started, status);
                                break;
                            }
                            catch (Exception ex)
                            {
                                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                                if (attempt >= 5) throw new IOException(e.RelativePath + " indirilemedi (" + ex.Message + "). Lütfen tekrar deneyin.");
                                Thread.Sleep(500 * attempt);
                            }
                            attempt++;
                        }

                        // The temp file was already checked for length and MD5 inside DownloadTo,
                        // so the cache entry stores the manifest MD5 with the new file's actual
                        // size and write time.
                        ReplaceFile(tempPath, localPath, e.RelativePath);
                        FileInfo relocal = new FileInfo(localPath);
                        CacheEntry ce = new CacheEntry();
                        ce.Size = relocal.Length;
                        ce.MTime = relocal.LastWriteTimeUtc.Ticks;
                        ce.Md5 = e.Md5;
                        cache[e.RelativePath] = ce;
                        // Saving after every file keeps finished work cached if the pass is
                        // interrupted later.
                        SaveCache(cache);
                        doneBytes += e.Size;
                    }
                }

                try
                {
                    // Records the host that just worked, but only if no server IP file exists yet;
                    // an existing one is never overwritten here.
                    string ipFile = Path.Combine(baseDir, ServerIpFile);
                    if (!File.Exists(ipFile)) File.WriteAllText(ipFile, host);
                }
                catch { }

                if (toDownload.Count == 0)
                {
                    SetStatus("✔ Tüm oyun dosyaları güncel!", "Oyuna başlamaya hazır.", "", 1000);
                }
                else
                {
                    SetStatus("✔ Güncelleme tamamlandı!", string.Format("{0} dosya güncellendi ({1}).", toDownload.Count, FormatSize(totalBytes)), "", 1000);
                }
                EnableStart();
            }
            catch (WebException)
            {
                // WebExceptions from file downloads are turned into IOException by the retry loop,
                // so this branch mainly catches a manifest that could not be fetched; the start
                // button is still enabled so the user can play without updating.
                SetStatus("✕ Güncelleme sunucusuna ulaşılamadı.", "Sol menüden 'Dosyaları Doğrula / Yenile'ye basabilir veya doğrudan oyuna girebilirsiniz.", "", 0);
                UI(delegate
                {
                    lblStatus.ForeColor = Color.FromArgb(255, 120, 110);
                    btnVerifyFiles.Enabled = true;
                    btnStart.Text = "◆ OYUNA BAŞLA";
                    btnStart.BackColor = Color.FromArgb(205, 152, 42);
                    btnStart.ForeColor = Color.FromArgb(15, 15, 20);
                    btnStart.Enabled = true;
                });
            }
            catch (Exception ex)
            {
                try
                {
                    // Other failures are appended to a log in baseDir with a local timestamp and
                    // the full exception text.
                    File.AppendAllText(Path.Combine(baseDir, "patcher_error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + ex.ToString() + Environment.NewLine);
                }
                catch { }
                SetStatus("✕ Güncelleme hatası!", ex.Message, "", 0);
                UI(delegate
                {
                    lblStatus.ForeColor = Color.FromArgb(255, 120, 110);
                    btnVerifyFiles.Enabled = true;
                    btnStart.Text = "◆ OYUNA BAŞLA";
                    btnStart.BackColor = Color.FromArgb(205, 152, 42);
                    btnStart.ForeColor = Color.FromArgb(15, 15, 20);
                    btnStart.Enabled = true;
                });
            }
            finally
            {
                // Runs on every exit, including the early returns for closing and for self-update,
                // so a later verify click can start a new pass.
                isPatching = false;
            }
        }

        /// <summary>
        /// Enables the start and verify buttons on the UI thread and, if auto-start is checked, the
        /// home tab is active and no settings tab was opened, launches the game after a 1.5 s
        /// delay.
        /// </summary>
        private void EnableStart()
        {
            UI(delegate
            {
                btnVerifyFiles.Enabled = true;
                btnStart.Text = "◆ OYUNA BAŞLA";
                btnStart.BackColor = Color.FromArgb(205, 152, 42);
                btnStart.ForeColor = Color.FromArgb(15, 15, 20);
                btnStart.Enabled = true;

                // Auto-Start Trigger: Ana sayfadaki 'Güncelleme bitince başlat' işaretliyse ve kullanıcı ayar yapmadıysa oyunu başlat.
                if (chkAutoStart.Checked && activeTab == 0 && !userInteractedWithSettings)
                {
                    // A one-shot UI-thread timer; its tick checks the conditions again because the
                    // user may click or switch tabs during the delay.
                    System.Windows.Forms.Timer autoStart = new System.Windows.Forms.Timer();
                    autoStart.Interval = 1500;
                    autoStart.Tick += delegate
                    {
                        autoStart.Stop();
                        autoStart.Dispose();
                        // Final check before launching
                        if (btnStart.Enabled && activeTab == 0 && !userInteractedWithSettings)
                        {
                            OnStartClicked(btnStart, EventArgs.Empty);
                        }
                    };
                    autoStart.Start();
                }
            });
        }

        /// <summary>
        /// Stops processes whose name matches the configured executable or one of two fixed client
        /// names. A process is killed when its image path equals the game path or lies directly in
        /// baseDir, and also when its path cannot be read at all; each kill waits up to 3 s, and a
        /// final 500 ms pause follows if anything was killed.
        /// </summary>
        private void KillRunningGame()
        {
            string gamePath = Path.Combine(baseDir, gameExe);
            bool killedAny = false;
            string[] names = { Path.GetFileNameWithoutExtension(gameExe), "Metin2Client_src", "Metin2Client" };
            for (int ni = 0; ni < names.Length; ni++)
            {
                string name = names[ni];
                if (string.IsNullOrEmpty(name)) continue;
                Process[] procs = Process.GetProcessesByName(name);
                foreach (Process p in procs)
                {
                    bool kill = false;
                    // Opens the process with the numeric access right passed here; a zero handle
                    // means the path cannot be read, and that alone marks the process for killing.
                    IntPtr h = OpenProcess(0x1000, false, p.Id);
                    if (h == IntPtr.Zero) { kill = true; }
                    else
                    {
                        try
                        {
                            // The buffer holds 1024 characters; size goes in as the capacity and
                            // comes back as the length written.
                            StringBuilder sb = new StringBuilder(1024);
                            int size = sb.Capacity;
                            if (!QueryFullProcessImageName(h, 0, sb, ref size)) { kill = true; }
                            else
                            {
                                string imgPath = sb.ToString();
                                // Matches either the exact game path or any matching-name process
                                // started from baseDir, without case, so a copy of the client in
                                // another folder is left running.
                                if (string.Equals(imgPath, gamePath, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(Path.GetDirectoryName(imgPath), baseDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    kill = true;
                                }
                            }
                        }
                        finally { CloseHandle(h); }
                    }
                    if (kill)
                    {
                        try { p.Kill(); p.WaitForExit(3000); killedAny = true; } catch { }
                    }
                }
            }
            if (killedAny) Thread.Sleep(500);
        }

        /// <summary>
        /// Downloads and parses the manifest: a header line, then one "md5|size|relativePath" line
        /// per file. Lines are split on '\n' with a trailing '\r' removed; lines with fewer than
        /// three parts, a non-numeric size, a ".." anywhere in the path or a rooted path are
        /// skipped. E.g. "&lt;md5&gt;|2048|data\a.bin" gives Size 2048 and path "data/a.bin".
        /// </summary>
        private List<ManifestEntry> DownloadManifest()
        {
            string url = "http://" + host + ":" + Port.ToString(CultureInfo.InvariantCulture) + "/manifest";
            string content;
            using (WebResponse resp = MakeRequest(url).GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                content = reader.ReadToEnd();
            }
            string[] lines = content.Split('\n');
            // Split never returns an empty array, so an empty response gives one empty line and
            // fails the header check.
            if (lines.Length == 0 || lines[0].Trim() != ManifestHeader) throw new InvalidDataException("Güncelleme sunucusundan geçersiz cevap geldi.");
            List<ManifestEntry> list = new List<ManifestEntry>();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0) continue;
                // Splitting into at most three parts lets the path itself contain '|'.
                string[] parts = line.Split(new char[] { '|' }, 3);
                if (parts.Length != 3) continue;
                long size;
                if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) continue;
                string rel = parts[2].Replace('\\', '/');
                if (rel.Contains("..") || Path.IsPathRooted(rel)) continue;
                ManifestEntry e = new ManifestEntry();
                // Lowercasing the MD5 matches the lowercase hex that ComputeMd5 and DownloadTo
                // produce, so comparisons are plain string equality.
                e.Md5 = parts[0].Trim().ToLowerInvariant();
                e.Size = size;
                e.RelativePath = rel;
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Hashes a file with a 1 MB buffer and returns lowercase hex with no dashes;
        /// FileShare.ReadWrite lets it read files other processes still have open for writing.
        /// </summary>
        private static string ComputeMd5(string fullPath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
            {
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns the cached MD5 when the cache holds an entry for relPath with the same size and
        /// write-time ticks; otherwise hashes the file and stores a fresh entry in the dictionary,
        /// which the caller persists with SaveCache.
        /// </summary>
        private string LocalMd5(string relPath, string fullPath, FileInfo fi, Dictionary<string, CacheEntry> cache)
        {
            long mtime = fi.LastWriteTimeUtc.Ticks;
            CacheEntry ce;
            if (cache.TryGetValue(relPath, out ce) && ce.Size == fi.Length && ce.MTime == mtime)
            {
                return ce.Md5;
            }
            string md5 = ComputeMd5(fullPath);
            ce = new CacheEntry();
            ce.Size = fi.Length;
            ce.MTime = mtime;
            ce.Md5 = md5;
            cache[relPath] = ce;
            return md5;
        }

        /// <summary>
        /// Streams one file into tempPath while hashing it block by block, then checks byte count
        /// and MD5 against the manifest and throws IOException on any mismatch. A null statusPrefix
        /// (the self-update path) turns progress reporting off; a close request aborts the loop
        /// with an IOException.
        /// </summary>
        private void DownloadTo(ManifestEntry file, string tempPath, long doneBefore, long totalBytes, DateTime started, string statusPrefix)
        {
            string dir = Path.GetDirectoryName(tempPath);
            // Creates missing parent folders so new files in new subdirectories can be written.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            using (WebResponse resp = MakeRequest(FileUrl(file.RelativePath)).GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (MD5 md5 = MD5.Create())
            {
                byte[] buf = new byte[65536];
                long fileDone = 0;
                int n;
                DateTime lastUi = DateTime.MinValue;
                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (isClosing) throw new IOException("İptal edildi.");
                    fs.Write(buf, 0, n);
                    md5.TransformBlock(buf, 0, n, null, 0);
                    fileDone += n;

                    DateTime nowT = DateTime.UtcNow;
                    // Progress is posted at most every 100 ms so the UI thread is not flooded with
                    // updates.
                    if (statusPrefix != null && (nowT - lastUi).TotalMilliseconds >= 100)
                    {
                        lastUi = nowT;
                        long done = doneBefore + fileDone;
                        // A floor of 0.5 s keeps the first speed reading from being huge; e.g. 3
                        // MB done after 0.2 s is reported as 6 MB/sn.
                        double secs = Math.Max(0.5, (nowT - started).TotalSeconds);
                        // Maps overall bytes onto 150–1000 permille, e.g. 5 MB of 20 MB gives 150
                        // + 212 = 362; totalBytes of 0 is guarded by the Max(1, …).
                        int permille = 150 + (int)(done * 850 / Math.Max(1, totalBytes));
                        string speed = FormatSize((long)(done / secs)) + "/sn";
                        string fileStatus = string.Format("{0}  ({1} / {2})", file.RelativePath, FormatSize(done), FormatSize(totalBytes));
                        SetStatus(statusPrefix, fileStatus, speed, permille);
                    }
                }
                // Finishing with an empty block completes the hash so md5.Hash can be read.
                md5.TransformFinalBlock(new byte[0], 0, 0);
                string got = BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
                if (fileDone != file.Size || got != file.Md5)
                {
                    throw new IOException("Dosya doğrulama hatası: " + file.RelativePath);
                }
            }
        }

        /// <summary>
        /// Swaps tempPath into targetPath: an old backup is removed, the target is moved aside to
        /// ".patchbak", the temp is moved in, then the backup is deleted. It tries up to 21 times,
        /// 500 ms apart; if the target was moved aside but the new file did not land, the backup is
        /// moved back.
        /// </summary>
        private void ReplaceFile(string tempPath, string targetPath, string relPath)
        {
            string backup = targetPath + ".patchbak";
            Exception lastError = null;
            for (int attempt = 0; attempt <= 20; attempt++)
            {
                bool renamedAside = false;
                try
                {
                    // Attributes are reset to Normal so a read-only flag does not block deleting
                    // the backup.
                    if (File.Exists(backup)) { File.SetAttributes(backup, FileAttributes.Normal); File.Delete(backup); }
                    if (File.Exists(targetPath))
                    {
                        File.SetAttributes(targetPath, FileAttributes.Normal);
                        File.Move(targetPath, backup);
                        renamedAside = true;
                    }
                    File.Move(tempPath, targetPath);
                    try { if (File.Exists(backup)) File.Delete(backup); } catch { }
                    return;
                }
                catch (Exception e)
                {
                    if (renamedAside && !File.Exists(targetPath) && File.Exists(backup))
                    {
                        try { File.Move(backup, targetPath); } catch { }
                    }
                    // Only I/O and access errors are retried; any other exception is thrown at
                    // once.
                    if (!(e is IOException) && !(e is UnauthorizedAccessException)) throw;
                    lastError = e;
                    // On the 2nd, 6th and 11th attempts the game is stopped again in case it
                    // restarted or still holds the file.
                    if (attempt == 1 || attempt == 5 || attempt == 10) KillRunningGame();
                    if (attempt >= 20) break;
                    Thread.Sleep(500);
                }
            }
            // lastError is set here, since the loop only ends through the break inside the catch
            // block.
            throw new IOException(relPath + " dosyası değiştirilemedi (oyun açık veya antivirüs/izin engeli olabilir): " + lastError.Message);
        }

        /// <summary>
        /// Replaces the launcher's own executable when its MD5 differs from the manifest: the new
        /// copy is downloaded and verified, the running file is renamed to the old name, the new
        /// one moved in, and a new process started with the same arguments before this form closes.
        /// Any failure returns false and the normal pass continues.
        /// </summary>
        private bool UpdateSelf(ManifestEntry selfEntry)
        {
            try
            {
                string selfPath = Application.ExecutablePath;
                string selfName = Path.GetFileName(selfPath);
                // Runs only when the executable has the expected name, so a renamed copy never
                // updates itself.
                if (!string.Equals(selfName, SelfName, StringComparison.OrdinalIgnoreCase)) return false;

                string localMd5 = ComputeMd5(selfPath);
                if (localMd5 == selfEntry.Md5) return false;

                SetStatus("Patcher güncelleniyor...", SelfName, "", 500);
                string tempPath = selfPath + ".patchtmp";
                DownloadTo(selfEntry, tempPath, 0, selfEntry.Size, DateTime.UtcNow, null);

                string oldPath = Path.Combine(baseDir, OldSelfName);
                if (File.Exists(oldPath)) File.Delete(oldPath);
                File.Move(selfPath, oldPath);
                try { File.Move(tempPath, selfPath); }
                catch { File.Move(oldPath, selfPath); throw; }

                Process.Start(new ProcessStartInfo(selfPath, string.Join(" ", cmdArgs)) { WorkingDirectory = baseDir });
                // Closing goes through UI because this runs on the worker thread; the true result
                // tells PatchWorker to stop.
                UI(delegate { Close(); });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the hash cache into a case-insensitive dictionary; lines without exactly four
        /// parts are skipped, but a number that fails to parse clears the whole cache, so every
        /// file is hashed again on that pass.
        /// </summary>
        private Dictionary<string, CacheEntry> LoadCache()
        {
            Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(baseDir, CacheFileName);
            if (!File.Exists(path)) return cache;
            try
            {
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] parts = raw.Split('|');
                    if (parts.Length != 4) continue;
                    CacheEntry ce = new CacheEntry();
                    ce.Size = long.Parse(parts[1], CultureInfo.InvariantCulture);
                    ce.MTime = long.Parse(parts[2], CultureInfo.InvariantCulture);
                    ce.Md5 = parts[3];
                    cache[parts[0]] = ce;
                }
            }
            catch
            {
                cache.Clear();
            }
            return cache;
        }

        /// <summary>
        /// Rewrites the whole cache file as UTF-8 without a byte order mark, one '\n'-terminated
        /// line per entry in the format LoadCache expects; write errors are ignored, which only
        /// costs rehashing later.
        /// </summary>
        private void SaveCache(Dictionary<string, CacheEntry> cache)
        {
            try
            {
                StringBuilder sb = new StringBuilder(cache.Count * 80);
                foreach (KeyValuePair<string, CacheEntry> kv in cache)
                {
                    sb.Append(kv.Key).Append('|').Append(kv.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('|').Append(kv.Value.MTime.ToString(CultureInfo.InvariantCulture)).Append('|').Append(kv.Value.Md5).Append('\n');
                }
                File.WriteAllText(Path.Combine(baseDir, CacheFileName), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Picks the largest binary unit below the next threshold, e.g. 1536 gives "1.5 KB" and
        /// 5242880 gives "5.00 MB"; the decimal separator follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024L * 1024) return string.Format("{0:0.0} KB", bytes / 1024.0);
            if (bytes < 1024L * 1024 * 1024) return string.Format("{0:0.00} MB", bytes / 1048576.0);
            return string.Format("{0:0.00} GB", bytes / 1073741824.0);
        }

        /// <summary>
        /// Saves the current settings (result ignored), picks the configured executable or the
        /// fallback name in baseDir, and starts it through the shell with baseDir as the working
        /// directory; on success the launcher closes, while a missing file or a start error shows a
        /// message and keeps it open.
        /// </summary>
        private void OnStartClicked(object sender, EventArgs e)
        {
            ApplyControlsToConfigAndSave();

            string exePath = Path.Combine(baseDir, gameExe);
            if (!File.Exists(exePath))
            {
                string alt = Path.Combine(baseDir, "Metin2Client.exe");
                if (File.Exists(alt)) exePath = alt; else
                {
                    MessageBox.Show("Oyun yürütülebilir dosyası bulunamadı:\n" + exePath, "Evnonix Patcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            try
            {
                Process game = new Process();
                game.StartInfo.FileName = exePath;
                game.StartInfo.WorkingDirectory = baseDir;
                game.StartInfo.UseShellExecute = true;
                game.Start();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Oyun başlatılamadı:\n" + ex.Message, "Evnonix Patcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
