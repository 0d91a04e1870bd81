/*
 * Button that clips itself to a rounded rectangle on every paint. It rebuilds the outline path,
 * assigns it to Region, and draws a transparent pen along it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class RoundedButton : Button
{
    /// <summary>
    /// Traces four corner arcs, each radius across, joined by straight edges, starting at the
    /// top-left at 180 degrees. The edges use bounds.Width and bounds.Height as the far
    /// coordinates, which equal the right and bottom edges only because OnPaint passes X and Y of
    /// 0.
    /// </summary>
    private GraphicsPath CreateRoundedPath(RectangleF bounds, int radius)
    {
        float half = radius / 2f;
        GraphicsPath graphicsPath = new GraphicsPath();
        graphicsPath.AddArc(bounds.X, bounds.Y, radius, radius, 180f, 90f);
        graphicsPath.AddLine(bounds.X + half, bounds.Y, bounds.Width - half, bounds.Y);
        graphicsPath.AddArc(bounds.X + bounds.Width - radius, bounds.Y, radius, radius, 270f, 90f);
        graphicsPath.AddLine(bounds.Width, bounds.Y + half, bounds.Width, bounds.Height - half);
        graphicsPath.AddArc(bounds.X + bounds.Width - radius, bounds.Y + bounds.Height - radius, radius, radius, 0f, 90f);
        graphicsPath.AddLine(bounds.Width - half, bounds.Height, bounds.X + half, bounds.Height);
        graphicsPath.AddArc(bounds.X, bounds.Y + bounds.Height - radius, radius, radius, 90f, 90f);
        graphicsPath.AddLine(bounds.X, bounds.Height - half, bounds.X, bounds.Y + half);
        graphicsPath.CloseFigure();
        return graphicsPath;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        RectangleF rectangleF = new RectangleF(0f, 0f, Width, Height);
        // A radius of 1 makes each arc one pixel across, so the corners are barely rounded.
        int radius = 1;
        GraphicsPath graphicsPath = CreateRoundedPath(rectangleF, radius);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clipping to the path hides the control outside the outline and also limits where it
        // receives mouse input.
        Region=(new Region(graphicsPath));
        // A transparent pen of width 0 draws nothing visible; finally disposes the pen even if
        // drawing throws.
        Pen pen = new Pen(Color.Transparent, 0f);
        try
        {
            pen.Alignment = PenAlignment.Inset;
            e.Graphics.DrawPath(pen, graphicsPath);
        }
        finally
        {
            pen.Dispose();
        }
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        BackColor = Color.Transparent;
        FlatAppearance.BorderSize = 5;
        UseVisualStyleBackColor = true;
        ResumeLayout(false);
    }
}
