/*
 * A pick-only combo box that paints each list item itself as its ToString text, indented five
 * pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class OwnerDrawComboBox : ComboBox
{
    public OwnerDrawComboBox()
    {
        base.DrawMode = DrawMode.OwnerDrawFixed;
        base.DropDownStyle = ComboBoxStyle.DropDownList;
        try
        {
            base.SelectionStart = 0;
            base.SelectionLength = 0;
        }
        catch (Exception)
        {
        }
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();
        e.DrawFocusRectangle();
        // An index of -1 means there is no item to draw, so only background and focus are painted.
        if (e.Index >= 0)
        {
            e.Graphics.DrawString(base.Items[e.Index].ToString(), e.Font, new SolidBrush(e.ForeColor), e.Bounds.Left + 5, e.Bounds.Top);
        }
        base.OnDrawItem(e);
    }
}
