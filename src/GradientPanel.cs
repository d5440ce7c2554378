using System.Drawing;
using System.Drawing.Drawing2D;

namespace ModernCmd;

/// <summary>
/// A panel that paints a left-to-right linear gradient from StartColor to EndColor behind its
/// children.
/// </summary>
internal sealed class GradientPanel : Panel
{
    public GradientPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public Color StartColor { get; set; } = Color.Black;
    public Color EndColor { get; set; } = Color.Black;

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
        {
            return;
        }

        using var brush = new LinearGradientBrush(ClientRectangle, StartColor, EndColor, LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }
}
