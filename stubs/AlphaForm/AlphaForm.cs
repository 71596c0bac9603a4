// Stand-in for the AlphaForm control library (per-pixel alpha window skins; not served): a plain
// container panel and marker with only the members the Luna patcher calls. The window is shown
// as an ordinary form with its background image; fading sets its opacity.
using System.Windows.Forms;

namespace AlphaForm
{
    public enum FadeType { FadeIn, FadeOut }

    public class AlphaFormTransformer : Panel
    {
        // Milliseconds between window moves while dragging.
        public uint DragSleep { get; set; }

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
