/// <summary>
/// Draws each row of a non-editable drop-down list by hand: for ServerEntry2 items it paints a
/// 16×16 flag image, found in the application resources from the entry's lower-cased country, and a
/// colour-coded duration near the control's right edge. Rows holding other item types get only
/// background and focus drawing.
/// </summary>
internal sealed class CountryComboBox : System.Windows.Forms.ComboBox
{
	public CountryComboBox()
	{
		base.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
		base.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		// Any exception raised while clearing the selection is discarded, so construction always
		// completes.
		try
		{
			base.SelectionStart = 0;
			base.SelectionLength = 0;
		}
		catch (System.Exception)
		{
		}
	}

	protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs e)
	{
		try
		{
			e.DrawBackground();
			e.DrawFocusRectangle();
			if (e.Index >= 0)
			{
				ServerEntry2 server = base.Items[e.Index] as ServerEntry2;
				if (server != null)
				{
					if (server.mCountry != null && server.mCountry.Length > 0)
					{
						System.Drawing.Image image = AppResources.GetResourceManager().GetObject(StringDecoder2.ResolveString(1901969522) + server.mCountry.ToLower()) as System.Drawing.Image;
						if (image != null)
						{
							e.Graphics.DrawImage(image, e.Bounds.Left + 5, e.Bounds.Top + 2, 16, 16);
						}
					}
					// A duration of 0 draws no text. -1 draws a fixed resolved string in red. Any
					// other value is drawn as the number plus a suffix: green below 150, orange
					// from 150 to 199, red from 200 up. So 120 is green, 175 orange and 250 red,
					// while another negative such as -5 lands in the green branch.
					if (server.duration != 0)
					{
						// The x position is taken from the control's Width rather than e.Bounds,
						// so the text starts 80 pixels from the right edge.
						int num = Width - 80;
						if (server.duration == -1)
						{
							e.Graphics.DrawString(StringDecoder2.ResolveString(1901964841), e.Font, new System.Drawing.SolidBrush(System.Drawing.Color.Red), (float)num, (float)e.Bounds.Top);
						}
						else if (server.duration < 150)
						{
							e.Graphics.DrawString(server.duration.ToString() + StringDecoder2.ResolveString(1901964859), e.Font, new System.Drawing.SolidBrush(System.Drawing.Color.Green), (float)num, (float)e.Bounds.Top);
						}
						else if (server.duration >= 150 && server.duration < 200)
						{
							e.Graphics.DrawString(server.duration.ToString() + StringDecoder2.ResolveString(1901964859), e.Font, new System.Drawing.SolidBrush(System.Drawing.Color.Orange), (float)num, (float)e.Bounds.Top);
						}
						else
						{
							e.Graphics.DrawString(server.duration.ToString() + StringDecoder2.ResolveString(1901964859), e.Font, new System.Drawing.SolidBrush(System.Drawing.Color.Red), (float)num, (float)e.Bounds.Top);
						}
					}
					base.OnDrawItem(e);
				}
			}
			else
			{
				base.OnDrawItem(e);
			}
		}
		catch (System.Exception)
		{
		}
	}
}
