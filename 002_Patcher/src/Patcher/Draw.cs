/*
 * Draws text, text shadows, images, icons and nine-slice frames through static settings that every
 * caller shares. Initialize keeps a pristine background and a working bitmap of the same size. For
 * each frame, Clear copies the background back and aims drawSurface at it, draw calls paint into
 * it, and Flip hands it to the main form. Font, color, alignment and target surface stay set until
 * changed. comboBox_DrawItem switches them to an item's Graphics, black and left-center, which
 * affects later calls until Clear or DrawSetSurface runs.
 */
using FastBitmapLib;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Patcher
{
    public class Draw
    {
        /// <summary>
        /// Starts as a Graphics over a throwaway 1x1 bitmap, so draw calls made before Clear still
        /// have a target.
        /// </summary>
        public static Graphics drawSurface = Graphics.FromImage(new Bitmap(1, 1));
        public static Font drawFont = new Font(FontFamily.GenericSansSerif, 8);
        public static Color drawColor = Color.Black;
        public static enHAlign drawalignmentH = enHAlign.Left;
        public static enVAlign drawalignmentV = enVAlign.Top;
        /// <summary>
        /// This is the one StringFormat used by every DrawText call. The alignment setters mutate
        /// it in place, so an alignment change carries into all later text drawing.
        /// </summary>
        public static StringFormat drawFormat = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap | StringFormatFlags.NoClip);

        /// <summary>
        /// Flip sets this back to false inside the action it passes to the main form.
        /// </summary>
        public static bool updating = false;

        public static bool IsInitialized = false;

        /// <summary>
        /// screenOutInit holds the untouched background and screenOut is the frame being drawn.
        /// Both are 1x1 placeholders until Initialize replaces them.
        /// </summary>
        static Bitmap screenOutInit = new Bitmap(1, 1);
        static Bitmap screenOut = new Bitmap(1, 1);
        /// <summary>
        /// This Graphics is over screenOut and is reused by Clear for every frame. It is null until
        /// Initialize or the first Clear creates it.
        /// </summary>
        static Graphics initSurface = null;

        /// <summary>
        /// Used by the shadow helpers whenever a caller passes no TextShadowProperties.
        /// </summary>
        private static TextShadowProperties defaultTextShadow = new TextShadowProperties();

        public static void Initialize(Image image)
        {
            // new Bitmap(image) gives this class its own bitmap, separate from the caller's image.
            screenOutInit = new Bitmap(image);
            screenOut = new Bitmap(screenOutInit.Width, screenOutInit.Height);
            // The working frame begins as an exact pixel copy of the background.
            FastBitmap.CopyPixels(screenOutInit, screenOut);

            // A new Graphics is made for the new screenOut, so Clear never draws into a bitmap
            // that Initialize has since replaced.
            initSurface = Graphics.FromImage(screenOut);

            IsInitialized = true;
        }

        /// <summary>
        /// Wipes everything drawn since the last frame by copying the background pixels over
        /// screenOut. It also points drawSurface back at screenOut, undoing any DrawSetSurface or
        /// combo-box retargeting. Without Initialize it only works on the 1x1 placeholders.
        /// </summary>
        public static void Clear()
        {
            FastBitmap.CopyPixels(screenOutInit, screenOut);

            // One Graphics on screenOut serves every frame.
            drawSurface = initSurface ?? (initSurface = Graphics.FromImage(screenOut));
        }
        public static void Flip()
        {
            // Hands screenOut to the main form's SelectBitmap through Functions.DoAction, and
            // clears updating in the same action, so the flag turns false only when that action
            // runs.
            Functions.DoAction(@global.mainFrm, () => {
                @global.mainFrm.SelectBitmap(screenOut, 255);
                updating = false;
            });
        }
        //Set
        public static void DrawSetSurface(Graphics surface)
        {
            drawSurface = surface;
        }
        //Text
        public static void DrawText(string text, Point point)
        {
            // Overloads without a color use the current drawColor. Point overloads forward to the
            // int form.
            DrawText(text, point.X, point.Y, drawColor);
        }
        public static void DrawText(string text, Point point, Color color)
        {
            // A SolidBrush is created and disposed on every call. With a point origin,
            // drawFormat's alignment is applied relative to that point rather than to a box.
            using (Brush brush = new SolidBrush(color))
            {
                drawSurface.DrawString(text, drawFont, brush, point.X, point.Y, drawFormat);
            }
        }
        public static void DrawText(string text, int x, int y)
        {
            DrawText(text, x, y, drawColor);
        }
        public static void DrawText(string text, int x, int y, Color color)
        {
            using (Brush brush = new SolidBrush(color))
            {
                drawSurface.DrawString(text, drawFont, brush, x, y, drawFormat);
            }
        }
        public static void DrawText(string text, Rectangle rect)
        {
            DrawText(text, rect, drawColor);
        }
        public static void DrawText(string text, Rectangle rect, Color color)
        {
            using (Brush brush = new SolidBrush(color))
            {
                // In the rectangle form, drawFormat aligns the text inside rect, for example
                // centered both ways when set to Center/Center.
                drawSurface.DrawString(text, drawFont, brush, rect, drawFormat);
            }
        }
        public static void DrawTextShadowed(string text, Point point, TextShadowProperties textShadow = null)
        {
            Color shadowColor = Color.Black;
            // The shadow is painted first so the text drawn next lands on top of it; swapping the
            // two calls would hide the text under its shadow.
            DrawTextShadow(text, point.X, point.Y, shadowColor, textShadow);
            DrawText(text, point.X, point.Y, drawColor);
        }
        public static void DrawTextShadowed(string text, Point point, Color color, TextShadowProperties textShadow = null)
        {
            Color shadowColor = Color.Black;
            DrawTextShadow(text, point.X, point.Y, shadowColor, textShadow);
            DrawText(text, point.X, point.Y, color);
        }
        public static void DrawTextShadowed(string text, Point point, Color color, Color shadowColor, TextShadowProperties textShadow = null)
        {
            DrawTextShadow(text, point.X, point.Y, shadowColor, textShadow);
            DrawText(text, point.X, point.Y, color);
        }
        public static void DrawTextShadowed(string text, int x, int y, TextShadowProperties textShadow = null)
        {
            Color shadowColor = Color.Black;
            DrawTextShadow(text, x, y, shadowColor, textShadow);
            DrawText(text, x, y, drawColor);
        }
        public static void DrawTextShadowed(string text, int x, int y, Color color, TextShadowProperties textShadow = null)
        {
            Color shadowColor = Color.Black;
            DrawTextShadow(text, x, y, shadowColor, textShadow);
            DrawText(text, x, y, color);
        }
        public static void DrawTextShadowed(string text, int x, int y, Color color, Color shadowColor, TextShadowProperties textShadow = null)
        {
            DrawTextShadow(text, x, y, shadowColor, textShadow);
            DrawText(text, x, y, color);
        }
        public static void DrawTextShadowed(string text, Rectangle rect)
        {
            // This overload uses neither TextShadowProperties nor DrawTextShadow. It draws one
            // black copy moved 1 pixel right and down, then the text in drawColor.
            Rectangle drawRect = new Rectangle(new Point(rect.X + 1, rect.Y + 1), rect.Size);
            DrawText(text, drawRect, Color.Black);
            DrawText(text, rect, drawColor);
        }
        /// <summary>
        /// The shadow is laid out inside rect like the text.
        /// </summary>
        public static void DrawTextShadowed(string text, Rectangle rect, Color color, TextShadowProperties textShadow = null)
        {
            Color shadowColor = Color.Black;
            DrawTextShadow(text, rect, shadowColor, textShadow);
            DrawText(text, rect, color);
        }
        public static void DrawTextShadowed(string text, Rectangle rect, Color color, Color shadowColor, TextShadowProperties textShadow = null)
        {
            DrawTextShadow(text, rect, shadowColor, textShadow);
            DrawText(text, rect, color);
        }
        /// <summary>
        /// Paints the shadow around the point (x + X, y + Y). For each ring radius i from Distance
        /// to Distance + Size inclusive, it draws eight copies at the N, NE, E, SE, S, SW, W and NW
        /// offsets of i pixels. Example: Distance 1 and Size 1 give i = 1 and 2, so 16 copies form
        /// a 2-pixel outline. Distance 0 and Size 0 give eight copies stacked on the offset point.
        /// A negative Size skips the rings entirely.
        /// </summary>
        private static void DrawTextShadow(string text, int x, int y, Color shadowColor, TextShadowProperties textShadow)
        {
            if (textShadow == null)
            {
                textShadow = defaultTextShadow;
            }
            // A single plain copy at the offset is added only when Distance, X and Y are all
            // nonzero. A shadow with X or Y of 0 gets only the rings.
            if (textShadow.Distance != 0 && textShadow.X != 0 && textShadow.Y != 0)
            {
                DrawText(text, x + textShadow.X, y + textShadow.Y, shadowColor);
            }
            // The loop bound is inclusive, so there are always Size + 1 rings when Size is zero or
            // more.
            for (int i = textShadow.Distance; i <= textShadow.Distance + textShadow.Size; i++)
            {
                DrawText(text, x + textShadow.X, y + textShadow.Y - i, shadowColor);
                DrawText(text, x + textShadow.X + i, y + textShadow.Y - i, shadowColor);
                DrawText(text, x + textShadow.X + i, y + textShadow.Y, shadowColor);
                DrawText(text, x + textShadow.X + i, y + textShadow.Y + i, shadowColor);
                DrawText(text, x + textShadow.X, y + textShadow.Y + i, shadowColor);
                DrawText(text, x + textShadow.X - i, y + textShadow.Y + i, shadowColor);
                DrawText(text, x + textShadow.X - i, y + textShadow.Y, shadowColor);
                DrawText(text, x + textShadow.X - i, y + textShadow.Y - i, shadowColor);
            }
        }
        /// <summary>
        /// This is the same ring pattern as the point version, but it shifts the whole rectangle.
        /// The shadow therefore goes through the same drawFormat alignment inside the box as the
        /// text on top of it.
        /// </summary>
        private static void DrawTextShadow(string text, Rectangle rect, Color shadowColor, TextShadowProperties textShadow)
        {
            if (textShadow == null)
            {
                textShadow = defaultTextShadow;
            }
            if (textShadow.Distance != 0 && textShadow.X != 0 && textShadow.Y != 0)
            {
                DrawText(text, new Rectangle(rect.X + textShadow.X, rect.Y + textShadow.Y, rect.Width, rect.Height), shadowColor);
            }
            for (int i = textShadow.Distance; i <= textShadow.Distance + textShadow.Size; i++)
            {
                DrawText(text, new Rectangle(rect.X + textShadow.X, rect.Y + textShadow.Y - i, rect.Width, rect.Height), shadowColor);
                DrawText(text, new Rectangle(rect.X + textShadow.X + i, rect.Y + textShadow.Y - i, rect.Width, rect.Height), shadowColor);
                DrawText(text, new Rectangle(rect.X + textShadow.X + i, rect.Y + textShadow.Y, rect.Width, rect.Height), shadowColor);
                DrawText(text, new Rectangle(rect.X + textShadow.X + i, rect.Y + textShadow.Y + i, rect.Width, rect.Height), shadowColor);
                DrawText(text, new Rectangle(rect.X + textShadow.X, rect.Y + textShadow.Y + i, rect.Width, rect.Height), shadowColor);
                DrawText(text, new Rectangle(rect.X + textShadow.X - i, rect.Y + textShadow.Y + i, rect.Width, rect.Height), shadowColor);
                DrawText(text, new Rectangle(rect.X + textShadow.X - i, rect.Y + textShadow.Y, rect.Width, rect.Height), shadowColor);
                DrawText(text, new Rectangle(rect.X + textShadow.X - i, rect.Y + textShadow.Y - i, rect.Width, rect.Height), shadowColor);
            }
        }
        //Image
        public static void DrawImage(Image image, int x, int y)
        {
            // Passing the image's own width and height draws it at its pixel size rather than the
            // size GDI+ would derive from its resolution.
            drawSurface.DrawImage(image, x, y, image.Width, image.Height);
        }
        public static void DrawImage(Image image, Point point)
        {
            drawSurface.DrawImage(image, new Rectangle(point.X, point.Y, image.Width, image.Height));
        }
        public static void DrawImage(Image image, Rectangle rectangle)
        {
            // Stretches or shrinks the image to fill the rectangle.
            drawSurface.DrawImage(image, rectangle);
        }
        //Icon
        public static void DrawIcon(Icon icon, int x, int y)
        {
            drawSurface.DrawIcon(icon, x, y);
        }
        public static void DrawIcon(Icon icon, Rectangle rectangle)
        {
            drawSurface.DrawIcon(icon, rectangle);
        }
        //Other

        public static void DrawSetAlign(enHAlign alignmentH = enHAlign.Left, enVAlign alignmentV = enVAlign.Top)
        {
            // These casts depend on the enum order: Left or Top becomes Near, Center stays Center,
            // and Right or Bottom becomes Far. The change persists in the shared drawFormat.
            drawFormat.Alignment = (StringAlignment)alignmentH;
            drawFormat.LineAlignment = (StringAlignment)alignmentV;
        }
        public static void DrawSetHAlign(enHAlign alignment = enHAlign.Left)
        {
            drawFormat.Alignment = (StringAlignment)alignment;
        }
        public static void DrawSetVAlign(enVAlign alignment = enVAlign.Top)
        {
            drawFormat.LineAlignment = (StringAlignment)alignment;
        }
        public static void DrawSetColor(Color color)
        {
            drawColor = color;
        }
        /// <summary>
        /// Returns a new Font that the caller owns; it does not become drawFont.
        /// </summary>
        public static Font CreateFont(Font font, FontStyle style = FontStyle.Regular)
        {
            return new Font(font, style);
        }
        public static Font CreateFont(string fontFamily, float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(fontFamily, size, style);
        }
        public static void DrawSetFont(Font font)
        {
            // Stores the caller's Font reference itself, not a copy. A call with only a Font binds
            // to this overload, so the style overload below runs only when a style is passed
            // explicitly.
            drawFont = font;
        }
        public static void DrawSetFont(Font font, FontStyle style = FontStyle.Regular)
        {
            drawFont = new Font(font, style);
        }
        public static void DrawSetFont(string fontFamily, float size, FontStyle style = FontStyle.Regular)
        {
            drawFont = new Font(fontFamily, size, style);
        }
        /// <summary>
        /// Measures with the given font and format, not drawFont and drawFormat; GenericDefault is
        /// used when no format is given. The result depends on the current drawSurface. ToSize
        /// truncates, so a measured 52.8 x 13.6 comes back as 52 x 13.
        /// </summary>
        public static Size MeasureText(string text, Font font, StringFormat stringFormat = null)
        {
            return drawSurface.MeasureString(text, font, 0, (stringFormat == null) ? StringFormat.GenericDefault : (StringFormat)stringFormat).ToSize();
        }

        /// <summary>
        /// Owner-draw handler for combo box items. It paints the item background, adds a goldenrod
        /// highlight for a selected item in an active list, and horizontally squeezes that item's
        /// text when it is wider than the visible area. It then draws the text through the shared
        /// Draw state.
        /// </summary>
        public static void comboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;

            // Do not draw null items.
            if (e.Index < 0 || e.Index > comboBox.Items.Count)
            {
                return;
            }

            string text = comboBox.Items[e.Index].ToString();
            e.DrawBackground();

            // The width is measured with the combo box's font and drawFormat, plus 1 pixel of
            // slack. That width is later used as both the squeeze test and the text box width.
            float textWidth = e.Graphics.MeasureString(text, comboBox.Font, 0, Draw.drawFormat).Width + 1;
            bool shouldSqueezeText = false;
            // Flags are tested by looking for their names in the enum's string form; for example
            // "Selected, Focus" contains "Selected".
            if (e.State.ToString().Contains(DrawItemState.Selected.ToString()))
            {
                if (!e.State.ToString().Contains(DrawItemState.Inactive.ToString()))
                {
                    Rectangle rect = new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height);
                    // rect2 is 1 pixel smaller in each direction because DrawRectangle covers
                    // Width + 1 by Height + 1 pixels. This keeps the border inside the item
                    // bounds.
                    Rectangle rect2 = new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                    using (Brush fill = new SolidBrush(Color.PaleGoldenrod))
                    {
                        e.Graphics.FillRectangle(fill, rect);
                    }
                    if (e.State.ToString().Contains(DrawItemState.Selected.ToString()))
                    {
                        using (Pen border = new Pen(Color.Goldenrod))
                        {
                            e.Graphics.DrawRectangle(border, rect2);
                        }
                    }

                    // Squeezing applies only to the highlighted item, and only when its text is
                    // wider than the visible clip area.
                    if (textWidth > e.Graphics.VisibleClipBounds.Width)
                    {
                        shouldSqueezeText = true;
                    }
                }
            }

            if (shouldSqueezeText)
            {
                // The scale shrinks by the fraction that the text overflows. Example: a text width
                // of 120 with a clip width of 101 gives 120 / 100 = 1.2, so amount = 1 - 0.2 =
                // 0.8, and the text becomes 96 pixels wide, which fits.
                float amount = 1.0f - (textWidth / (e.Graphics.VisibleClipBounds.Width - 1) - 1);
                // Prepend applies the scale before any transform already on the Graphics, so only
                // x coordinates, including the text origin, are compressed.
                e.Graphics.ScaleTransform(amount, 1.0f, System.Drawing.Drawing2D.MatrixOrder.Prepend);
            }

            // The shared surface, color and alignment are switched to this item's Graphics, black,
            // and left with vertical center. They remain set after the handler returns.
            DrawSetSurface(e.Graphics);
            DrawSetColor(Color.Black);
            DrawSetAlign(enHAlign.Left, enVAlign.Center);
            // The box is the measured text width, not the item width, and drawFormat has NoWrap
            // and NoClip, so long text runs on in one line instead of being cut or wrapped.
            DrawText(text, new Rectangle(e.Bounds.X, e.Bounds.Y, (int)textWidth, e.Bounds.Height));

            comboBox.Update();
        }

        /// <summary>
        /// Splits the source into a 3x3 grid using the margins. Corners are copied at their native
        /// size, top and bottom edges stretch horizontally, side edges stretch vertically, and the
        /// center stretches both ways. With default margins of zero, only the center has area, so
        /// the whole image is stretched over destinationRectangle.
        /// </summary>
        public static void DrawNineSliceBitmap(Image sourceImage, Rectangle destinationRectangle, Padding sizingMargins = default(Padding))
        {
            //Source image areas
            int xSource1 = 0;
            // Within this method, index 2 means the right column or bottom row and index 3 means
            // the middle one; for y, ySource2 is the middle row and ySource3 is the bottom row.
            int xSource2 = sourceImage.Width - sizingMargins.Right;
            int xSource3 = sizingMargins.Left;

            int ySource1 = 0;
            int ySource2 = sizingMargins.Top;
            int ySource3 = sourceImage.Height - sizingMargins.Bottom;


            int sourceHeight1 = sizingMargins.Top;
            int sourceHeight2 = sizingMargins.Bottom;
            int sourceHeight3 = sourceImage.Height - sizingMargins.Vertical;

            int sourceWidth1 = sizingMargins.Left;
            int sourceWidth2 = sizingMargins.Right;
            int sourceWidth3 = sourceImage.Width - sizingMargins.Horizontal;

            //Top row
            Rectangle sourceArea1 = new Rectangle(xSource1, ySource1, sourceWidth1, sourceHeight1);
            Rectangle sourceArea2 = new Rectangle(xSource3, ySource1, sourceWidth3, sourceHeight1);
            Rectangle sourceArea3 = new Rectangle(xSource2, ySource1, sourceWidth2, sourceHeight1);
            //Bottom row
            Rectangle sourceArea4 = new Rectangle(xSource1, ySource3, sourceWidth1, sourceHeight2);
            Rectangle sourceArea5 = new Rectangle(xSource3, ySource3, sourceWidth3, sourceHeight2);
            Rectangle sourceArea6 = new Rectangle(xSource2, ySource3, sourceWidth2, sourceHeight2);
            //Middle row (only 3 areas)
            Rectangle sourceArea7 = new Rectangle(xSource1, ySource2, sourceWidth1, sourceHeight3);
            Rectangle sourceArea8 = new Rectangle(xSource3, ySource2, sourceWidth3, sourceHeight3);
            Rectangle sourceArea9 = new Rectangle(xSource2, ySource2, sourceWidth2, sourceHeight3);

            //Destination image areas
            int xDest1 = destinationRectangle.Left;
            int xDest2 = (destinationRectangle.Right - sizingMargins.Right);
            int xDest3 = (destinationRectangle.Left + sizingMargins.Left);

            int yDest1 = destinationRectangle.Top;
            int yDest2 = (destinationRectangle.Bottom - sizingMargins.Bottom);
            int yDest3 = (destinationRectangle.Top + sizingMargins.Top);


            int destHeight1 = sizingMargins.Top;
            int destHeight2 = sizingMargins.Bottom;
            int destHeight3 = (destinationRectangle.Height - sizingMargins.Vertical);

            int destWidth1 = sizingMargins.Left;
            int destWidth2 = sizingMargins.Right;
            int destWidth3 = (destinationRectangle.Width - sizingMargins.Horizontal);


            //Top row
            Rectangle destArea1 = new Rectangle(xDest1, yDest1, destWidth1, destHeight1);
            Rectangle destArea2 = new Rectangle(xDest3, yDest1, destWidth3, destHeight1);
            Rectangle destArea3 = new Rectangle(xDest2, yDest1, destWidth2, destHeight1);
            //Bottom row
            Rectangle destArea4 = new Rectangle(xDest1, yDest2, destWidth1, destHeight2);
            Rectangle destArea5 = new Rectangle(xDest3, yDest2, destWidth3, destHeight2);
            Rectangle destArea6 = new Rectangle(xDest2, yDest2, destWidth2, destHeight2);
            //Middle row (only 3 areas)
            Rectangle destArea7 = new Rectangle(xDest1, yDest3, destWidth1, destHeight3);
            Rectangle destArea8 = new Rectangle(xDest3, yDest3, destWidth3, destHeight3);
            Rectangle destArea9 = new Rectangle(xDest2, yDest3, destWidth2, destHeight3);


            //Top row
            drawSurface.DrawImage(sourceImage, destArea1, sourceArea1, GraphicsUnit.Pixel);
            drawSurface.DrawImage(sourceImage, destArea2, sourceArea2, GraphicsUnit.Pixel);
            drawSurface.DrawImage(sourceImage, destArea3, sourceArea3, GraphicsUnit.Pixel);
            //Bottom row
            drawSurface.DrawImage(sourceImage, destArea4, sourceArea4, GraphicsUnit.Pixel);
            drawSurface.DrawImage(sourceImage, destArea5, sourceArea5, GraphicsUnit.Pixel);
            drawSurface.DrawImage(sourceImage, destArea6, sourceArea6, GraphicsUnit.Pixel);
            //Middle row (only 3 areas)
            drawSurface.DrawImage(sourceImage, destArea7, sourceArea7, GraphicsUnit.Pixel);
            drawSurface.DrawImage(sourceImage, destArea8, sourceArea8, GraphicsUnit.Pixel);
            drawSurface.DrawImage(sourceImage, destArea9, sourceArea9, GraphicsUnit.Pixel);
        }
    }
}
