using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A flat progress bar: Value from 0 to 100 painted as a blue bar.
/// </summary>
sealed class BlueProgress : Control
{
    int value;

    public BlueProgress()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(22, 40, 61);
    }

    public int Value
    {
        get { return value; }
        set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (SolidBrush bar = new SolidBrush(Color.FromArgb(48, 99, 165)))
            e.Graphics.FillRectangle(bar, 0, 0, Width * value / 100, Height);
    }
}

/// <summary>
/// A panel with its Heading painted at the top; the children start 45 px down.
/// </summary>
sealed class Frame : Panel
{
    string heading = "";

    public Frame()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(12, 23, 39);
    }

    public string Heading
    {
        get { return heading; }
        set { heading = value ?? ""; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, heading, new Font("Georgia", 11F, FontStyle.Bold), new Rectangle(13, 12, Width - 26, 24), Color.FromArgb(184, 210, 242), TextFormatFlags.VerticalCenter);
        using (Pen line = new Pen(Color.FromArgb(45, 68, 98)))
            e.Graphics.DrawLine(line, 13, 40, Width - 13, 40);
    }
}
