namespace Patcher {
    using System;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    
    public class FancyProgressBar : ProgressBar {
        private bool _supportedOS = true;
        
        public FancyProgressBar() {
            if ((Environment.OSVersion.Version.Major < 6)) {
                // not vista or 7, so we will turn off our owner drawing
                // and allow the base class to draw as normal
                _supportedOS = false;
            }
            // turn on painting 
            if (_supportedOS) {
                // With UserPaint set, the base class no longer draws the native bar, so OnPaint
                // must draw everything.
                this.SetStyle(ControlStyles.UserPaint, true);
            }
        }
        
        /// <summary>
        /// When owner drawing, nothing is painted here because OnPaint covers the whole control
        /// with its image.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent) {
            // if we have support owner drawing the progress bar, we don't need an override
            if (!_supportedOS) {
                base.OnPaintBackground(pevent);
            }
        }
        
        protected override void OnPaint(PaintEventArgs e) {
            if (!_supportedOS) {
                base.OnPaint(e);
                return;
            }
            // The whole bar is composed on an offscreen bitmap and copied to the screen in a
            // single DrawImage, so the background and fill never show separately while painting.
            using (Image offscreenImage = new Bitmap(Width, Height)) {
                using (Graphics offscreen = Graphics.FromImage(offscreenImage)) {
                    // the bounds of the progress bar
                    Rectangle bounds = new Rectangle(0, 0, Width, Height);
                    // draw the background
                    if (ProgressBarRenderer.IsSupported) {
                        ProgressBarRenderer.DrawHorizontalBar(offscreen, bounds);
                    }
                    // reduce the bound by a couple of pixels so the outer edge is not painted upon
                    bounds.Inflate(new Size(-2, -2));
                    // the bounds are width of the control times the fraction complete, which is value/maximum
                    bounds.Width = (int)(bounds.Width * ((double)(Value) / Maximum));
                    if (bounds.Width == 0) {
                        // we can't draw a zero width bounding rectangle, as an exception will be thrown 
                        bounds.Width = 1;
                    }
                    // For example, a 204 by 20 control is inset to 200 by 16, and Value 30 of
                    // Maximum 100 gives a fill 60 pixels wide. The brush spans the inset
                    // rectangle, so the gradient runs from BackColor at the top to ForeColor at
                    // the bottom.
                    using (LinearGradientBrush brush = new LinearGradientBrush(bounds, this.BackColor, this.ForeColor, LinearGradientMode.Vertical)) {
                        offscreen.FillRectangle(brush, 2, 2, bounds.Width, bounds.Height);
                    }
                    e.Graphics.DrawImage(offscreenImage, 0, 0);
                    return;
                }
            }
        }
    }
}
