using System.Drawing.Drawing2D;

namespace ScoobyReMasked;

/// <summary>
/// WinForms defaults to double buffering off, which repaints straight onto the
/// window and shows as flicker on every repaint. Both surfaces here are custom,
/// so they opt in.
/// </summary>
sealed class BufferedPanel : Panel
{
    public BufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
}

sealed class BufferedFlow : FlowLayoutPanel
{
    public BufferedFlow() { DoubleBuffered = true; ResizeRedraw = true; }
}
