/*
 * Shows a borderless settings window whose dropdowns are filled from the display's supported modes
 * and from an INI file, and writes the choices back when Save is clicked. The Load event runs
 * LoadOptions, which first builds the resolution list and then reads each key from one shared
 * section into its dropdown, falling back to the first item when a value is missing or doesn't
 * match. Save calls Exit(true), which runs SaveOptions before ending the application, while Close
 * ends it without writing. A left-button press anywhere on the form's own surface drags the
 * window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Options
{
    class Options : Form
    {
        [DllImport("User32.DLL")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("User32.DLL")]
        public static extern bool ReleaseCapture();

        [DllImport("User32.dll")]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Fields keep the native order and fixed 32-character strings so the struct marshals in
        /// the layout EnumDisplaySettings fills.
        /// </summary>
        public struct DEVMODE
        {
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public ScreenOrientation dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        };

        private const int WM_NCLBUTTONDOWN = 0xA1; //161
        private const int HT_CAPTION = 0x2;
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int ENUM_REGISTRY_SETTINGS = -2;
        /// <summary>
        /// Every key read and written below lives in this one section.
        /// </summary>
        private string optionSection = "CelestiaLuna Options";
        public IniFile OptionsFile;
        private IContainer components;
        private ComboBox resolutionBox;
        private Label resLabel;
        private AdvancedButton saveButton;
        private AdvancedButton closeButton;
        private Label winLabel;
        private ComboBox winBox;
        private Label screenlabel;
        private Label separator1;
        private Label graphicLabel;
        private Label separator2;
        private Label aaLabel;
        private ComboBox aaBox;
        private ComboBox skinBox;
        private Label skinLabel;
        private Label textureLabel;
        private ComboBox textureBox;

        public Options()
        {
            InitializeComponent();
        }

        private void Options_Load(object sender, EventArgs e)
        {
            LoadOptions();
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            Exit(true);
        }

        /// <summary>
        /// ReleaseCapture drops the mouse capture, and WM_NCLBUTTONDOWN with HT_CAPTION makes
        /// Windows treat the press as a title-bar press, so the borderless form moves with the
        /// mouse.
        /// </summary>
        private void Options_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            ReleaseCapture();
            SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Exit();
        }

        /// <summary>
        /// Application.Exit ends the whole application, not just this form, so the window never
        /// closes without quitting.
        /// </summary>
        void Exit(bool save = false)
        {
            if (save)
            {
                SaveOptions();
            }
            Application.Exit();
        }

        void LoadOptions()
        {
            // Load supported fullscreen resolutions
            List<string> resolutions = new List<string>();
            DEVMODE vDevMode = new DEVMODE();
            // The mode index rises until EnumDisplaySettings returns false, and the same struct is
            // overwritten on each pass.
            for (int ctr = 0; EnumDisplaySettings(null, ctr, ref vDevMode); ctr++)
            {
                string res = string.Format("{0} x {1}", vDevMode.dmPelsWidth, vDevMode.dmPelsHeight);
                // Modes differing only in colour depth or refresh rate give the same text, so
                // "1024 x 768" at 60 and 75 Hz is added once; widths below 800 are dropped.
                if (!resolutions.Contains(res) && vDevMode.dmPelsWidth >= 800)
                {
                    resolutions.Add(res);
                }
            }
            // Sorting on the numeric width puts "800 x 600" before "1024 x 768", which plain
            // string order would reverse; int.Parse accepts the trailing space in "800 ".
            resolutionBox.Items.AddRange( resolutions.OrderBy(s => int.Parse(s.Split('x')[0])).ToArray() );

            OptionsFile = new IniFile("System/goptions.ini");
            var windowMode = OptionsFile.Read("windowMode", optionSection);
            var antiAliasing = OptionsFile.Read("aa", optionSection);
            var skin = OptionsFile.Read("skin", optionSection);
            var texture = OptionsFile.Read("texture", optionSection);

            // FindStringExact ignores case, so the lowercase "blue" written by SaveOptions matches
            // "Blue"; a miss gives -1, which the next check replaces with 0.
            skinBox.SelectedIndex = skinBox.FindStringExact(skin);
            if (skinBox.SelectedIndex == -1)
            {
                skinBox.SelectedIndex = 0;
            }
            try
            {
                // A non-numeric value makes int.Parse throw, and an index past the three items
                // makes SelectedIndex throw; both land in the catch and select the first item.
                winBox.SelectedIndex = int.Parse(windowMode);
            }
            catch
            {
                winBox.SelectedIndex = 0;
            }
            // The file stores "1920 1080"; the two parts are rebuilt as "1920 x 1080" to match the
            // list text. An unsupported size finds nothing and leaves no selection.
            String[] resolution = OptionsFile.Read("resolution", optionSection).Split(' ');
            if (resolution.Length > 1)
            {
                resolutionBox.SelectedIndex = resolutionBox.FindStringExact(string.Format("{0} x {1}", resolution[0], resolution[1]));
            }
            else
            {
                // This default also stays unselected if the display doesn't list 1024 x 768.
                resolutionBox.SelectedIndex = resolutionBox.FindStringExact("1024 x 768");
            }
            aaBox.SelectedIndex = aaBox.FindStringExact(antiAliasing);
            if (aaBox.SelectedIndex == -1)
            {
                aaBox.SelectedIndex = 0;
            }
            try
            {
                textureBox.SelectedIndex = int.Parse(texture);
            }
            catch
            {
                textureBox.SelectedIndex = 0;
            }
        }

        void SaveOptions()
        {
            // With no resolution selected, the old file value is kept rather than overwritten.
            if (resolutionBox.SelectedItem != null)
            {
                // Splitting "1920 x 1080" on " x " gives "1920" and "1080", written
                // space-separated in the form LoadOptions reads back.
                String[] resolution = resolutionBox.SelectedItem.ToString().Split(new string[] { " x " }, StringSplitOptions.None);
                OptionsFile.Write("resolution", String.Format("{0} {1}", resolution[0], resolution[1]), optionSection);
            }
            OptionsFile.Write("windowMode", winBox.SelectedIndex.ToString(), optionSection);
            // Anti-aliasing is stored as item text such as "4", while window mode and texture
            // filtering are stored as indexes, matching how LoadOptions reads each one back.
            OptionsFile.Write("aa", aaBox.SelectedItem.ToString(), optionSection);
            OptionsFile.Write("skin", skinBox.SelectedItem.ToString().ToLower(), optionSection);
            OptionsFile.Write("texture", textureBox.SelectedIndex.ToString(), optionSection);
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Options));
            this.resolutionBox = new System.Windows.Forms.ComboBox();
            this.resLabel = new System.Windows.Forms.Label();
            this.winLabel = new System.Windows.Forms.Label();
            this.winBox = new System.Windows.Forms.ComboBox();
            this.screenlabel = new System.Windows.Forms.Label();
            this.separator1 = new System.Windows.Forms.Label();
            this.graphicLabel = new System.Windows.Forms.Label();
            this.separator2 = new System.Windows.Forms.Label();
            this.aaLabel = new System.Windows.Forms.Label();
            this.aaBox = new System.Windows.Forms.ComboBox();
            this.skinBox = new System.Windows.Forms.ComboBox();
            this.skinLabel = new System.Windows.Forms.Label();
            this.closeButton = new AdvancedButton();
            this.saveButton = new AdvancedButton();
            this.textureLabel = new System.Windows.Forms.Label();
            this.textureBox = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // resolutionBox
            // 
            this.resolutionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.resolutionBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.resolutionBox.FormattingEnabled = true;
            this.resolutionBox.Location = new System.Drawing.Point(98, 83);
            this.resolutionBox.Name = "resolutionBox";
            this.resolutionBox.Size = new System.Drawing.Size(168, 21);
            this.resolutionBox.TabIndex = 0;
            // 
            // resLabel
            // 
            this.resLabel.AutoSize = true;
            this.resLabel.BackColor = System.Drawing.Color.Transparent;
            this.resLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.resLabel.Location = new System.Drawing.Point(35, 86);
            this.resLabel.Name = "resLabel";
            this.resLabel.Size = new System.Drawing.Size(57, 13);
            this.resLabel.TabIndex = 2;
            this.resLabel.Text = "Resolution";
            // 
            // winLabel
            // 
            this.winLabel.AutoSize = true;
            this.winLabel.BackColor = System.Drawing.Color.Transparent;
            this.winLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.winLabel.Location = new System.Drawing.Point(20, 118);
            this.winLabel.Name = "winLabel";
            this.winLabel.Size = new System.Drawing.Size(76, 13);
            this.winLabel.TabIndex = 5;
            this.winLabel.Text = "Window Mode";
            // 
            // winBox
            // 
            this.winBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.winBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.winBox.FormattingEnabled = true;
            this.winBox.Items.AddRange(new object[] {
            "Windowed",
            "Fullscreen",
            "Fullscreen Borderless"});
            this.winBox.Location = new System.Drawing.Point(98, 115);
            this.winBox.Name = "winBox";
            this.winBox.Size = new System.Drawing.Size(168, 21);
            this.winBox.TabIndex = 6;
            // 
            // screenlabel
            // 
            this.screenlabel.AutoSize = true;
            this.screenlabel.BackColor = System.Drawing.Color.Transparent;
            this.screenlabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.screenlabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.screenlabel.Location = new System.Drawing.Point(12, 49);
            this.screenlabel.Name = "screenlabel";
            this.screenlabel.Size = new System.Drawing.Size(108, 17);
            this.screenlabel.TabIndex = 7;
            this.screenlabel.Text = "Screen Settings";
            // 
            // separator1
            // 
            this.separator1.BackColor = System.Drawing.Color.Transparent;
            this.separator1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.separator1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.separator1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.separator1.Location = new System.Drawing.Point(12, 66);
            this.separator1.Name = "separator1";
            this.separator1.Size = new System.Drawing.Size(258, 1);
            this.separator1.TabIndex = 8;
            // 
            // graphicLabel
            // 
            this.graphicLabel.AutoSize = true;
            this.graphicLabel.BackColor = System.Drawing.Color.Transparent;
            this.graphicLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.graphicLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.graphicLabel.Location = new System.Drawing.Point(12, 165);
            this.graphicLabel.Name = "graphicLabel";
            this.graphicLabel.Size = new System.Drawing.Size(113, 17);
            this.graphicLabel.TabIndex = 9;
            this.graphicLabel.Text = "Graphic Settings";
            // 
            // separator2
            // 
            this.separator2.BackColor = System.Drawing.Color.Transparent;
            this.separator2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.separator2.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.separator2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.separator2.Location = new System.Drawing.Point(12, 182);
            this.separator2.Name = "separator2";
            this.separator2.Size = new System.Drawing.Size(258, 1);
            this.separator2.TabIndex = 10;
            // 
            // aaLabel
            // 
            this.aaLabel.AutoSize = true;
            this.aaLabel.BackColor = System.Drawing.Color.Transparent;
            this.aaLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.aaLabel.Location = new System.Drawing.Point(28, 231);
            this.aaLabel.Name = "aaLabel";
            this.aaLabel.Size = new System.Drawing.Size(64, 13);
            this.aaLabel.TabIndex = 11;
            this.aaLabel.Text = "Anti-Aliasing";
            // 
            // aaBox
            // 
            this.aaBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.aaBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.aaBox.FormattingEnabled = true;
            this.aaBox.Items.AddRange(new object[] {
            "0",
            "2",
            "4",
            "8"});
            this.aaBox.Location = new System.Drawing.Point(98, 228);
            this.aaBox.Name = "aaBox";
            this.aaBox.Size = new System.Drawing.Size(168, 21);
            this.aaBox.TabIndex = 12;
            // 
            // skinBox
            // 
            this.skinBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.skinBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.skinBox.FormattingEnabled = true;
            this.skinBox.Items.AddRange(new object[] {
            "Blue",
            "Pink",
            "Grey"});
            this.skinBox.Location = new System.Drawing.Point(98, 197);
            this.skinBox.Name = "skinBox";
            this.skinBox.Size = new System.Drawing.Size(168, 21);
            this.skinBox.TabIndex = 13;
            // 
            // skinLabel
            // 
            this.skinLabel.AutoSize = true;
            this.skinLabel.BackColor = System.Drawing.Color.Transparent;
            this.skinLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.skinLabel.Location = new System.Drawing.Point(35, 200);
            this.skinLabel.Name = "skinLabel";
            this.skinLabel.Size = new System.Drawing.Size(53, 13);
            this.skinLabel.TabIndex = 14;
            this.skinLabel.Text = "GUI Color";
            // 
            // closeButton
            // 
            this.closeButton.BackColor = System.Drawing.Color.Transparent;
            this.closeButton.BackgroundImage = global::Options.Properties.Resources.close;
            this.closeButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.closeButton.BaseImage = global::Options.Properties.Resources.close;
            this.closeButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.closeButton.DownImage = global::Options.Properties.Resources.closeClick;
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.closeButton.HoverImage = global::Options.Properties.Resources.closeHover;
            this.closeButton.Location = new System.Drawing.Point(263, 12);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(19, 19);
            this.closeButton.TabIndex = 4;
            this.closeButton.TabStop = false;
            this.closeButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // saveButton
            // 
            this.saveButton.BackColor = System.Drawing.Color.Transparent;
            this.saveButton.BackgroundImage = global::Options.Properties.Resources.buttonPurple;
            this.saveButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.saveButton.BaseImage = global::Options.Properties.Resources.buttonPurple;
            this.saveButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.saveButton.DownImage = global::Options.Properties.Resources.buttonPurpleClick;
            this.saveButton.FlatAppearance.BorderSize = 0;
            this.saveButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.saveButton.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.saveButton.ForeColor = System.Drawing.Color.White;
            this.saveButton.HoverImage = global::Options.Properties.Resources.buttonPurpleHover;
            this.saveButton.Location = new System.Drawing.Point(98, 305);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(102, 24);
            this.saveButton.TabIndex = 3;
            this.saveButton.TabStop = false;
            this.saveButton.Text = "Save";
            this.saveButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.saveButton.UseVisualStyleBackColor = false;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // textureLabel
            // 
            this.textureLabel.AutoSize = true;
            this.textureLabel.BackColor = System.Drawing.Color.Transparent;
            this.textureLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(137)))), ((int)(((byte)(114)))), ((int)(((byte)(104)))));
            this.textureLabel.Location = new System.Drawing.Point(14, 263);
            this.textureLabel.Name = "textureLabel";
            this.textureLabel.Size = new System.Drawing.Size(82, 13);
            this.textureLabel.TabIndex = 16;
            this.textureLabel.Text = "Texture Filtering";
            // 
            // textureBox
            // 
            this.textureBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.textureBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.textureBox.FormattingEnabled = true;
            this.textureBox.Items.AddRange(new object[] {
            "Low Quality",
            "High Quality"});
            this.textureBox.Location = new System.Drawing.Point(98, 259);
            this.textureBox.Name = "textureBox";
            this.textureBox.Size = new System.Drawing.Size(168, 21);
            this.textureBox.TabIndex = 15;
            // 
            // Options
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::Options.Properties.Resources.options;
            this.ClientSize = new System.Drawing.Size(294, 341);
            this.Controls.Add(this.textureLabel);
            this.Controls.Add(this.textureBox);
            this.Controls.Add(this.skinLabel);
            this.Controls.Add(this.skinBox);
            this.Controls.Add(this.aaBox);
            this.Controls.Add(this.aaLabel);
            this.Controls.Add(this.separator2);
            this.Controls.Add(this.graphicLabel);
            this.Controls.Add(this.separator1);
            this.Controls.Add(this.screenlabel);
            this.Controls.Add(this.winBox);
            this.Controls.Add(this.winLabel);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.resLabel);
            this.Controls.Add(this.resolutionBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Options";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Celestia Luna Online - Options";
            this.Load += new System.EventHandler(this.Options_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Options_MouseDown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
