/*
 * Draws a progress bar by hand. The owner sets Value on a 0 to 1000 scale and sets OverlayText,
 * and OnPaint renders them as a gold gradient fill over a dark background, with the text centred
 * and shadowed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CaltaZa
{
    // GDI+ ile yeniden çizilen özel progress bar (Value: 0..1000).
    // Yalnızca paint/renk katmanı; indirme/ilerleme mantığı dokunulmaz.
    public class ModernProgressBar : Control
    {
        /// <summary>
        /// Plain fields with no setter logic, so changing them does not repaint; new values show
        /// only after the control is invalidated. Value is clamped only while drawing.
        /// </summary>
        public int   Value = 0;
        public string OverlayText = "%0";

        public ModernProgressBar()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints the bar whenever its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // One pixel less in each direction keeps the right and bottom edges of the 1-pixel
            // border inside the control.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);

            // Arka plan — koyu lacivert
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(14, 17, 26)))
                g.FillRectangle(bg, rect);

            // Aktif kısım
            if (Value > 0)
            {
                // Width 302 and Value 500 give round(300 * 0.5) = 150 pixels; fills of 2 pixels or
                // less are skipped.
                int w = (int)Math.Round((Width - 2) * (Math.Min(1000, Math.Max(0, Value)) / 1000.0));
                if (w > 2)
                {
                    Rectangle fill = new Rectangle(1, 1, w, Height - 2);
                    using (LinearGradientBrush lg = new LinearGradientBrush(fill,
                        Color.FromArgb(212, 160, 42),   // koyu altın
                        Color.FromArgb(255, 215, 95),   // parlak altın
                        LinearGradientMode.Horizontal))
                    {
                        g.FillRectangle(lg, fill);
                    }

                    // Üst highlight şerit
                    using (SolidBrush hl = new SolidBrush(Color.FromArgb(65, 255, 255, 255)))
                        g.FillRectangle(hl, new Rectangle(1, 1, w, (Height - 2) / 2));
                }
            }

            // Border
            using (Pen border = new Pen(Color.FromArgb(95, 78, 38), 1f))
                g.DrawRectangle(border, rect);

            // Metin
            if (!string.IsNullOrEmpty(OverlayText))
            {
                using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                using (SolidBrush fg = new SolidBrush(Color.FromArgb(245, 240, 225)))
                {
                    // The text is centred from its measured size. The shadow is the same string
                    // drawn one pixel down and to the right, underneath the main text.
                    SizeF sz = g.MeasureString(OverlayText, f);
                    float tx = (Width - sz.Width) / 2;
                    float ty = (Height - sz.Height) / 2;
                    g.DrawString(OverlayText, f, shadow, tx + 1, ty + 1);
                    g.DrawString(OverlayText, f, fg, tx, ty);
                }
            }
        }
    }
}
