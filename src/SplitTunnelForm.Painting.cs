using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Phần vẽ tuỳ biến của hộp thoại chọn ứng dụng đi qua VPN.
/// </summary>
public sealed partial class SplitTunnelForm
{
    /// <summary>
    /// Vẽ đường viền mảnh ở mép trên của footer.
    /// </summary>
    private void OnFooterPanelPaint(object sender, PaintEventArgs e)
    {
        using (Pen borderPen = new Pen(_clrBorderSoft, 1f))
        {
            // Drawn at y 0 across the full footer width, separating it from the content above.
            e.Graphics.DrawLine(borderPen, 0, 0, _footerButtonsPanel.Width, 0);
        }
    }
}
