using System.Windows.Forms;

/// <summary>A modal message box over an owner window, captioned with the program's name.</summary>
internal static class MessageDialog2
{
	public static DialogResult Show(IWin32Window owner, string text, MessageBoxIcon icon)
	{
		return Show(owner, text, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1, icon);
	}

	public static DialogResult Show(IWin32Window owner, string text, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton, MessageBoxIcon icon)
	{
		return MessageBox.Show(owner, text, Application.ProductName, buttons, icon, defaultButton);
	}
}
