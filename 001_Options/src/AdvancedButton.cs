using System;
using System.Windows.Forms;
using System.Drawing;

namespace Options
{
    /// <summary>
    /// Button that swaps its background image for hover and press states.
    /// </summary>
    public class AdvancedButton : Button
    {
        #region Properties
        // This is the image that will be used when the button is hovered over with the mouse.
        public Image HoverImage
        {
            get;
            set;
        }
        // This is the image that will be used when the button is not hovered.
        public Image BaseImage
        {
            get;
            set;
        }

        public Image DownImage
        {
            get;
            set;
        }
        #endregion
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (HoverImage != null)
            {
                // If no base image was set, the current background is kept so it can be restored
                // when the mouse leaves.
                if (BaseImage == null)
                    BaseImage = BackgroundImage;

                this.BackgroundImage = HoverImage;
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // The base image is restored once a hover or down image has replaced it.
            if (BaseImage != null)
                BackgroundImage = BaseImage;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (DownImage != null)
            {
                if (BaseImage == null)
                    BaseImage = BackgroundImage;

                this.BackgroundImage = DownImage;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The pressed look ends on release; the hover image shows while the pointer stays.
            if (DownImage != null)
                BackgroundImage = HoverImage ?? BaseImage;
        }
    }
}
