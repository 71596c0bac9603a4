namespace Patcher {
    partial class PatcherForm {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PatcherForm));
            this.alphaFormTransformer1 = new AlphaForm.AlphaFormTransformer();
            this.newsPanel3 = new System.Windows.Forms.Panel();
            this.newsDate3 = new System.Windows.Forms.Label();
            this.newsTitle3 = new System.Windows.Forms.Label();
            this.newsPanel2 = new System.Windows.Forms.Panel();
            this.newsDate2 = new System.Windows.Forms.Label();
            this.newsTitle2 = new System.Windows.Forms.Label();
            this.newsPanel1 = new System.Windows.Forms.Panel();
            this.newsDate1 = new System.Windows.Forms.Label();
            this.newsTitle1 = new System.Windows.Forms.Label();
            this.optionsButton = new AdvancedButton();
            this.progressLabel = new System.Windows.Forms.Label();
            this.downloadProgressBar = new FancyProgressBar();
            this.playButton = new AdvancedButton();
            this.closeButton = new AdvancedButton();
            this.alphaFormMarker3 = new AlphaForm.AlphaFormMarker();
            this.alphaFormMarker2 = new AlphaForm.AlphaFormMarker();
            this.alphaFormMarker1 = new AlphaForm.AlphaFormMarker();
            this.alphaFormTransformer1.SuspendLayout();
            this.newsPanel3.SuspendLayout();
            this.newsPanel2.SuspendLayout();
            this.newsPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // alphaFormTransformer1
            // 
            this.alphaFormTransformer1.BackgroundImage = global::Patcher.Properties.Resources.bg;
            this.alphaFormTransformer1.Controls.Add(this.newsPanel3);
            this.alphaFormTransformer1.Controls.Add(this.newsPanel2);
            this.alphaFormTransformer1.Controls.Add(this.newsPanel1);
            this.alphaFormTransformer1.Controls.Add(this.optionsButton);
            this.alphaFormTransformer1.Controls.Add(this.progressLabel);
            this.alphaFormTransformer1.Controls.Add(this.downloadProgressBar);
            this.alphaFormTransformer1.Controls.Add(this.playButton);
            this.alphaFormTransformer1.Controls.Add(this.closeButton);
            this.alphaFormTransformer1.Controls.Add(this.alphaFormMarker3);
            this.alphaFormTransformer1.Controls.Add(this.alphaFormMarker2);
            this.alphaFormTransformer1.Controls.Add(this.alphaFormMarker1);
            this.alphaFormTransformer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.alphaFormTransformer1.DragSleep = 30u;
            this.alphaFormTransformer1.Location = new System.Drawing.Point(0, 0);
            this.alphaFormTransformer1.Name = "alphaFormTransformer1";
            this.alphaFormTransformer1.Size = new System.Drawing.Size(650, 468);
            this.alphaFormTransformer1.TabIndex = 0;
            // 
            // newsPanel3
            // 
            this.newsPanel3.BackColor = System.Drawing.Color.White;
            this.newsPanel3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.newsPanel3.Controls.Add(this.newsDate3);
            this.newsPanel3.Controls.Add(this.newsTitle3);
            this.newsPanel3.Cursor = System.Windows.Forms.Cursors.Hand;
            this.newsPanel3.Location = new System.Drawing.Point(425, 178);
            this.newsPanel3.Name = "newsPanel3";
            this.newsPanel3.Size = new System.Drawing.Size(187, 174);
            this.newsPanel3.TabIndex = 10;
            this.newsPanel3.Visible = false;
            // 
            // newsDate3
            // 
            this.newsDate3.AutoSize = true;
            this.newsDate3.ForeColor = System.Drawing.Color.FromArgb(123, 123, 123);
            this.newsDate3.Location = new System.Drawing.Point(1, 156);
            this.newsDate3.MaximumSize = new System.Drawing.Size(185, 13);
            this.newsDate3.MinimumSize = new System.Drawing.Size(185, 13);
            this.newsDate3.Name = "newsDate3";
            this.newsDate3.Size = new System.Drawing.Size(185, 13);
            this.newsDate3.TabIndex = 6;
            this.newsDate3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // newsTitle3
            // 
            this.newsTitle3.AutoSize = true;
            this.newsTitle3.Font = new System.Drawing.Font("Georgia", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.newsTitle3.ForeColor = System.Drawing.Color.FromArgb(211, 127, 75);
            this.newsTitle3.Location = new System.Drawing.Point(1, 91);
            this.newsTitle3.MaximumSize = new System.Drawing.Size(185, 65);
            this.newsTitle3.MinimumSize = new System.Drawing.Size(185, 65);
            this.newsTitle3.Name = "newsTitle3";
            this.newsTitle3.Size = new System.Drawing.Size(185, 65);
            this.newsTitle3.TabIndex = 4;
            this.newsTitle3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // newsPanel2
            // 
            this.newsPanel2.BackColor = System.Drawing.Color.White;
            this.newsPanel2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.newsPanel2.Controls.Add(this.newsDate2);
            this.newsPanel2.Controls.Add(this.newsTitle2);
            this.newsPanel2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.newsPanel2.Location = new System.Drawing.Point(232, 178);
            this.newsPanel2.Name = "newsPanel2";
            this.newsPanel2.Size = new System.Drawing.Size(187, 174);
            this.newsPanel2.TabIndex = 11;
            this.newsPanel2.Visible = false;
            // 
            // newsDate2
            // 
            this.newsDate2.AutoSize = true;
            this.newsDate2.ForeColor = System.Drawing.Color.FromArgb(123, 123, 123);
            this.newsDate2.Location = new System.Drawing.Point(1, 156);
            this.newsDate2.MaximumSize = new System.Drawing.Size(185, 13);
            this.newsDate2.MinimumSize = new System.Drawing.Size(185, 13);
            this.newsDate2.Name = "newsDate2";
            this.newsDate2.Size = new System.Drawing.Size(185, 13);
            this.newsDate2.TabIndex = 6;
            this.newsDate2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // newsTitle2
            // 
            this.newsTitle2.AutoSize = true;
            this.newsTitle2.Font = new System.Drawing.Font("Georgia", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.newsTitle2.ForeColor = System.Drawing.Color.FromArgb(211, 127, 75);
            this.newsTitle2.Location = new System.Drawing.Point(1, 91);
            this.newsTitle2.MaximumSize = new System.Drawing.Size(185, 65);
            this.newsTitle2.MinimumSize = new System.Drawing.Size(185, 65);
            this.newsTitle2.Name = "newsTitle2";
            this.newsTitle2.Size = new System.Drawing.Size(185, 65);
            this.newsTitle2.TabIndex = 3;
            this.newsTitle2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // newsPanel1
            // 
            this.newsPanel1.BackColor = System.Drawing.Color.White;
            this.newsPanel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.newsPanel1.Controls.Add(this.newsDate1);
            this.newsPanel1.Controls.Add(this.newsTitle1);
            this.newsPanel1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.newsPanel1.Location = new System.Drawing.Point(39, 178);
            this.newsPanel1.Name = "newsPanel1";
            this.newsPanel1.Size = new System.Drawing.Size(187, 174);
            this.newsPanel1.TabIndex = 12;
            this.newsPanel1.Visible = false;
            // 
            // newsDate1
            // 
            this.newsDate1.AutoSize = true;
            this.newsDate1.ForeColor = System.Drawing.Color.FromArgb(123, 123, 123);
            this.newsDate1.Location = new System.Drawing.Point(1, 156);
            this.newsDate1.MaximumSize = new System.Drawing.Size(185, 13);
            this.newsDate1.MinimumSize = new System.Drawing.Size(185, 13);
            this.newsDate1.Name = "newsDate1";
            this.newsDate1.Size = new System.Drawing.Size(185, 13);
            this.newsDate1.TabIndex = 5;
            this.newsDate1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // newsTitle1
            // 
            this.newsTitle1.AutoSize = true;
            this.newsTitle1.Font = new System.Drawing.Font("Georgia", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.newsTitle1.ForeColor = System.Drawing.Color.FromArgb(211, 127, 75);
            this.newsTitle1.Location = new System.Drawing.Point(1, 91);
            this.newsTitle1.MaximumSize = new System.Drawing.Size(185, 65);
            this.newsTitle1.MinimumSize = new System.Drawing.Size(185, 65);
            this.newsTitle1.Name = "newsTitle1";
            this.newsTitle1.Size = new System.Drawing.Size(185, 65);
            this.newsTitle1.TabIndex = 4;
            this.newsTitle1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // optionsButton
            // 
            this.optionsButton.BackColor = System.Drawing.Color.DarkGoldenrod;
            this.optionsButton.BackgroundImage = global::Patcher.Properties.Resources.buttonPurple;
            this.optionsButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.optionsButton.BaseImage = global::Patcher.Properties.Resources.buttonPurple;
            this.optionsButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.optionsButton.DownImage = global::Patcher.Properties.Resources.buttonPurpleClick;
            this.optionsButton.FlatAppearance.BorderSize = 0;
            this.optionsButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.optionsButton.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.optionsButton.ForeColor = System.Drawing.Color.White;
            this.optionsButton.HoverImage = global::Patcher.Properties.Resources.buttonPurpleHover;
            this.optionsButton.Location = new System.Drawing.Point(425, 425);
            this.optionsButton.Margin = new System.Windows.Forms.Padding(0);
            this.optionsButton.Name = "optionsButton";
            this.optionsButton.Size = new System.Drawing.Size(102, 24);
            this.optionsButton.TabIndex = 9;
            this.optionsButton.Text = "Options";
            this.optionsButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.optionsButton.UseVisualStyleBackColor = false;
            this.optionsButton.Click += new System.EventHandler(this.optionsButton_Click);
            // 
            // progressLabel
            // 
            this.progressLabel.BackColor = System.Drawing.Color.FromArgb(241, 249, 254);
            this.progressLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.progressLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.progressLabel.Location = new System.Drawing.Point(20, 425);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(402, 20);
            this.progressLabel.TabIndex = 6;
            // 
            // downloadProgressBar
            // 
            this.downloadProgressBar.BackColor = System.Drawing.Color.Azure;
            this.downloadProgressBar.ForeColor = System.Drawing.Color.LightSkyBlue;
            this.downloadProgressBar.Location = new System.Drawing.Point(20, 397);
            this.downloadProgressBar.Name = "downloadProgressBar";
            this.downloadProgressBar.Size = new System.Drawing.Size(507, 21);
            this.downloadProgressBar.TabIndex = 5;
            // 
            // playButton
            // 
            this.playButton.BackColor = System.Drawing.Color.Indigo;
            this.playButton.BackgroundImage = global::Patcher.Properties.Resources.dl;
            this.playButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.playButton.BaseImage = global::Patcher.Properties.Resources.dl;
            this.playButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.playButton.DownImage = global::Patcher.Properties.Resources.dlClick;
            this.playButton.FlatAppearance.BorderSize = 0;
            this.playButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.playButton.HoverImage = global::Patcher.Properties.Resources.dlHover;
            this.playButton.Location = new System.Drawing.Point(543, 397);
            this.playButton.Name = "playButton";
            this.playButton.Size = new System.Drawing.Size(86, 54);
            this.playButton.TabIndex = 4;
            this.playButton.UseVisualStyleBackColor = false;
            this.playButton.Visible = false;
            this.playButton.Click += new System.EventHandler(this.playButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.BackColor = System.Drawing.Color.Transparent;
            this.closeButton.BackgroundImage = global::Patcher.Properties.Resources.close;
            this.closeButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.closeButton.BaseImage = global::Patcher.Properties.Resources.close;
            this.closeButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.closeButton.DownImage = global::Patcher.Properties.Resources.closeClick;
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.closeButton.ForeColor = System.Drawing.Color.Transparent;
            this.closeButton.HoverImage = global::Patcher.Properties.Resources.closeHover;
            this.closeButton.Location = new System.Drawing.Point(616, 113);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(24, 24);
            this.closeButton.TabIndex = 3;
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // alphaFormMarker3
            // 
            this.alphaFormMarker3.FillBorder = 4u;
            this.alphaFormMarker3.Location = new System.Drawing.Point(621, 118);
            this.alphaFormMarker3.Name = "alphaFormMarker3";
            this.alphaFormMarker3.Size = new System.Drawing.Size(17, 17);
            this.alphaFormMarker3.TabIndex = 2;
            // 
            // alphaFormMarker2
            // 
            this.alphaFormMarker2.FillBorder = 4u;
            this.alphaFormMarker2.Location = new System.Drawing.Point(272, 219);
            this.alphaFormMarker2.Name = "alphaFormMarker2";
            this.alphaFormMarker2.Size = new System.Drawing.Size(17, 17);
            this.alphaFormMarker2.TabIndex = 1;
            // 
            // alphaFormMarker1
            // 
            this.alphaFormMarker1.FillBorder = 4u;
            this.alphaFormMarker1.Location = new System.Drawing.Point(312, 395);
            this.alphaFormMarker1.Name = "alphaFormMarker1";
            this.alphaFormMarker1.Size = new System.Drawing.Size(17, 17);
            this.alphaFormMarker1.TabIndex = 0;
            // 
            // Patcher
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::Patcher.Properties.Resources.bg_;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(650, 468);
            this.Controls.Add(this.alphaFormTransformer1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Patcher";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.Patcher_Load);
            this.alphaFormTransformer1.ResumeLayout(false);
            this.newsPanel3.ResumeLayout(false);
            this.newsPanel3.PerformLayout();
            this.newsPanel2.ResumeLayout(false);
            this.newsPanel2.PerformLayout();
            this.newsPanel1.ResumeLayout(false);
            this.newsPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        private AlphaForm.AlphaFormTransformer alphaFormTransformer1;
        private AlphaForm.AlphaFormMarker alphaFormMarker3;
        private AlphaForm.AlphaFormMarker alphaFormMarker2;
        private AlphaForm.AlphaFormMarker alphaFormMarker1;
        private AdvancedButton closeButton;
        private AdvancedButton playButton;
        private System.Windows.Forms.Label progressLabel;
        private FancyProgressBar downloadProgressBar;
        private AdvancedButton optionsButton;
        private System.Windows.Forms.Panel newsPanel3;
        private System.Windows.Forms.Panel newsPanel2;
        private System.Windows.Forms.Panel newsPanel1;
        private System.Windows.Forms.Label newsDate3;
        private System.Windows.Forms.Label newsTitle3;
        private System.Windows.Forms.Label newsDate2;
        private System.Windows.Forms.Label newsTitle2;
        private System.Windows.Forms.Label newsDate1;
        private System.Windows.Forms.Label newsTitle1;
    }
}
