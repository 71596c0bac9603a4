/*
 * Draws a string as outlined glyph geometry instead of ordinary text. Format builds one
 * FormattedText run. MeasureOverride sizes the element from that run plus padding for the pen and
 * the shadow shift. OnRender turns the same run into geometry and paints the shadow, then the
 * outline, then the fill. Every property is registered through Register, so any change triggers
 * both a new measure and a redraw. Both passes offset the glyphs by Pad, which keeps the outer
 * half of the stroke inside the measured box.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Patcher_Gargoyle
{
    /// <summary>
    /// Display text drawn as geometry with an outline and an optional drop shadow.
    /// </summary>
    ///
    /// <remarks>
    /// The glyph outlines come from <see cref="FormattedText.BuildGeometry"/> on the run
    /// that <see cref="Format"/> builds. The outline's width is <see cref="StrokeEm"/> times
    /// the font size; the shadow is shifted down by <see cref="DropEm"/> times the size.
    /// </remarks>
    public class OutlinedText : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty =
            Register("Text", typeof(string), "");

        // Segoe UI unless the markup names another font.
        public static readonly DependencyProperty FontProperty =
            Register("Font", typeof(FontFamily), new FontFamily("Segoe UI"));

        /// <summary>
        /// Font size in device-independent units; the pen width, padding and shadow shift all scale
        /// from it.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            Register("Size", typeof(double), 24.0);

        public static readonly DependencyProperty FillProperty =
            Register("Fill", typeof(Brush), Brushes.White);

        // Outline colour; its width is StrokeEm times the font size.
        public static readonly DependencyProperty StrokeProperty =
            Register("Stroke", typeof(Brush), Brushes.Black);

        /// <summary>
        /// Pen width as a fraction of Size, e.g. 0.06 at size 24 gives a 1.44-unit outline.
        /// </summary>
        public static readonly DependencyProperty StrokeEmProperty =
            Register("StrokeEm", typeof(double), 0.06);

        /// <summary>
        /// Null, the default, means no shadow is drawn and MeasureOverride adds no height for it.
        /// </summary>
        public static readonly DependencyProperty DropBrushProperty =
            Register("DropBrush", typeof(Brush), null);

        /// <summary>
        /// Downward shadow shift as a fraction of Size, e.g. 0.05 at size 22 moves the shadow 1.1
        /// units.
        /// </summary>
        public static readonly DependencyProperty DropEmProperty =
            Register("DropEm", typeof(double), 0.05);

        private static DependencyProperty Register(string name, System.Type type, object value)
        {
            // Text, fonts, size, and brushes all change what the element measures and draws,
            // so each property rebuilds the outlined text rather than just repainting the
            // old shape.
            return DependencyProperty.Register(
                name, type, typeof(OutlinedText),
                new FrameworkPropertyMetadata(
                    value,
                    FrameworkPropertyMetadataOptions.AffectsMeasure |
                    FrameworkPropertyMetadataOptions.AffectsRender));
        }

        /// <summary>
        /// Thin wrappers around GetValue and SetValue with no logic of their own.
        /// </summary>
        public string Text { get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value); }
        public FontFamily Font { get => (FontFamily)GetValue(FontProperty);
            set => SetValue(FontProperty, value); }
        public double Size { get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value); }
        public Brush Fill { get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value); }
        public Brush Stroke { get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value); }
        public double StrokeEm { get => (double)GetValue(StrokeEmProperty);
            set => SetValue(StrokeEmProperty, value); }
        public Brush? DropBrush { get => (Brush?)GetValue(DropBrushProperty);
            set => SetValue(DropBrushProperty, value); }
        public double DropEm { get => (double)GetValue(DropEmProperty);
            set => SetValue(DropEmProperty, value); }

        // Each stroke side overshoots the glyph path by half the pen width.
        private double Pad => Size * StrokeEm / 2;

        /// <summary>
        /// Measures the string once so layout and drawing both work from the same run.
        /// </summary>
        private FormattedText Format()
        {
            // A null Text falls back to empty so the run is still valid. PixelsPerDip comes from
            // this element's DPI so the glyph metrics match the monitor it is on.
            return new FormattedText(
                Text ?? "",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                Size,
                Fill,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// Measures the text plus the stroke and drop shadow overshoot.
        /// </summary>
        ///
        /// <param name="availableSize">The space the layout offered.</param>
        ///
        /// <returns>The desired size, including padding for the pen width.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            FormattedText run = Format();

            // Worked example with the cover line's settings, Size 22 and StrokeEm 0.1: the pen is
            // 2.2 wide and Pad is 1.1. That adds 2.2 to the width, and 2.2 plus 22 × 0.05 = 1.1
            // for the shadow to the height.
            return new Size(
                run.WidthIncludingTrailingWhitespace + 2 * Pad,
                run.Height + 2 * Pad
                    + (DropBrush != null ? Size * DropEm : 0));
        }

        /// <summary>
        /// Draws the drop shadow first, then the stroke, then the fill on top.
        /// </summary>
        ///
        /// <remarks>
        /// The fill is drawn last, so it covers the stroke and whatever shadow the glyph left
        /// behind.
        /// </remarks>
        ///
        /// <param name="dc">The drawing context supplied by the framework.</param>
        protected override void OnRender(DrawingContext dc)
        {
            // The origin sits at (Pad, Pad) because the stroke reaches Pad beyond the glyph edge;
            // this keeps that overshoot inside the measured area.
            Geometry glyphs = Format().BuildGeometry(new Point(Pad, Pad));
            // Round joins stop sharp glyph corners from growing long miter spikes at wide pen
            // widths.
            var strokePen = new Pen(Stroke, Size * StrokeEm) { LineJoin = PenLineJoin.Round };

            if (DropBrush != null)
            {
                // The shadow is the same geometry, both filled and stroked at full width, so it
                // matches the outlined shape. Pop removes the shift before the outline is drawn.
                dc.PushTransform(new TranslateTransform(0, Size * DropEm));
                dc.DrawGeometry(DropBrush,
                    new Pen(DropBrush, Size * StrokeEm) { LineJoin = PenLineJoin.Round },
                    glyphs);
                dc.Pop();
            }
            // The stroke is drawn first with no fill, then the fill with no pen. The fill hides
            // the inner half of the stroke, so only the outer half shows as the outline.
            dc.DrawGeometry(null, strokePen, glyphs);
            dc.DrawGeometry(Fill, null, glyphs);
        }
    }
}
