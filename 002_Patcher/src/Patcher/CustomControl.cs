/*
 * Describes a lightweight on-screen element by position, size, type, text, font, image and an
 * action, without deriving from a WinForms control. While AutoSize is on, changing Text or Font
 * re-measures Size from the image or the text and recomputes Rectangle from Location and Size.
 * Constructors that take a Rectangle switch AutoSize off so the given size is kept.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Patcher
{
    public class CustomControl
    {
        public Point Location;
        public Size Size;
        /// <summary>
        /// A snapshot taken by UpdateSize; assigning Location or Size directly does not refresh it.
        /// </summary>
        public Rectangle Rectangle;
        public ControlType Type;
        public Bitmap Image;
        public Font Font
        {
            get
            {
                return _font;
            }
            set
            {
                _font = value;
                if (AutoSize) UpdateSize();
            }
        }
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
                if (AutoSize) UpdateSize();
            }
        }
        public bool Selectable = true;
        public bool Visible = true;
        public bool AutoSize = true;

        /// <summary>
        /// Defaults to an empty delegate, so it can be invoked without a null check.
        /// </summary>
        public Action Action = delegate () { };

        /// <summary>
        /// Field initializers run before any constructor body, so this font is already in place
        /// when a constructor's Text assignment measures.
        /// </summary>
        private Font _font = @global.defaultFont;
        private string _text = "";

        public CustomControl(Point location) 
        {           
            Location = location;          
            
            UpdateSize();
        }

        public CustomControl(Point location, ControlType type)
        {
            Location = location;
            Type = type;

            UpdateSize();
        }

        public CustomControl(Point location, string text, ControlType type=ControlType.Label)
        {
            Location = location;
            Text = text;
            Type = type;

            UpdateSize();
        }

        public CustomControl(Rectangle rect, string text = "")
        {
            Location = rect.Location;
            Size = rect.Size;
            // Turned off before Text is assigned; otherwise the Text setter would replace the
            // given size with the measured one.
            AutoSize = false;       
            Text = text;

            UpdateSize();
        }

        public CustomControl(Rectangle rect, Bitmap image=null, string text="")
        {
            Location = rect.Location;
            Size = rect.Size;
            AutoSize = false;
            Text = text;
            Image = image;

            UpdateSize();
        }

        public CustomControl(Rectangle rect, ControlType type)
        {
            Location = rect.Location;
            Size = rect.Size;
            AutoSize = false;
            Type = type;

            UpdateSize();
        }

        public CustomControl(Rectangle rect, string text, ControlType type=ControlType.Label)
        {
            Location = rect.Location;
            Size = rect.Size;
            AutoSize = false;
            Text = text;
            Type = type;

            UpdateSize();
        }


        /// <summary>
        /// An image takes precedence over text for the measured size.
        /// </summary>
        private void UpdateSize()
        {
            if (AutoSize)
            {
                Size = 
                    Image != null ? 
                    Image.Size : 
                    Draw.MeasureText(Text, Font, StringFormat.GenericDefault);
            }

            Rectangle = new Rectangle(Location, Size);
        }


    }
}
