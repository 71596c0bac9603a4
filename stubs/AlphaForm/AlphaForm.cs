// Stand-in for the AlphaForm control library (per-pixel alpha window skins; not served): a plain
// container panel and marker with only the members the Luna patcher calls. The window is shown
// as an ordinary form with its background image; fading sets its opacity; a left-button drag on
// the panel moves the form.
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace AlphaForm
{
    public enum FadeType { FadeIn, FadeOut }

    public class AlphaFormTransformer : Panel
    {
        // Milliseconds between window moves while dragging.
        public uint DragSleep { get; set; }

        // The pointer's offset from the form's corner when the drag began.
        private Size grip;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Form form = FindForm();
            if (form != null)
                grip = new Size(Cursor.Position.X - form.Left, Cursor.Position.Y - form.Top);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Form form = FindForm();
            if (form == null || e.Button != MouseButtons.Left)
                return;
            form.Location = Cursor.Position - grip;
            Thread.Sleep((int)DragSleep);
        }

        // Applies the skin to the form; the stand-in keeps the form as it is.
        public void TransformForm(int alpha) { }

        public void Fade(FadeType type, bool wait, bool hide, int milliseconds)
        {
            Form form = FindForm();
            if (form != null)
                form.Opacity = type == FadeType.FadeIn ? 1.0 : 0.0;
        }
    }

    public class AlphaFormMarker : Control
    {
        // Border in pixels around the marked area.
        public uint FillBorder { get; set; }
    }
}
