/*
 * Declares shared enums for control kinds, key states and text alignment.
 */
using FastBitmapLib;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Patcher
{
    public enum ControlType
    {
        Label,
        Button,
        TextBox,
        ComboBox,
        CheckBox,
        RadioButton,
        List,
        Image
    }

    public enum KeyState
    {
        not_pressed,
        just_pressed,
        pressed,
        released
    }

    /// <summary>
    /// The alignment members are ordered Left/Top, Center, Right/Bottom, matching StringAlignment's
    /// Near, Center, Far, which Draw's alignment setters cast into directly.
    /// </summary>
    public enum enHAlign
    {
        Left,
        Center,
        Right
    }

    public enum enVAlign
    {
        Top,
        Center,
        Bottom
    }
}
