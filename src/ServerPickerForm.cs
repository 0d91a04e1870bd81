/*
 * Borderless pick list for one slot, chosen by type. It shows a fixed first entry followed by the
 * profiles AppSettings keeps for that slot. A left click stores the clicked profile as the slot's
 * choice, or clears the slot for the fixed entry, then asks the parent MainForm to refresh that
 * slot and closes. A right click in slot 0 opens a menu that adds or removes the profile id in the
 * bypass list, which drives the favorite icons. The search box filters the cached list by name,
 * and the form closes when it loses focus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public class ServerPickerForm : Form
{
	public ServerPickerForm(int type, MainForm parent)
	{
		this.type = type;
		this.parent = parent;
		this.InitializeComponent();
		this.contextMenu = new ToolStripMenuItem
		{
			Text = TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901957440))
		};
		this.contextMenu.Click += this.ContextMenu_Handler;
		this.contextMenuStrip = new ContextMenuStrip();
		this.contextMenuStrip.Items.AddRange(new ToolStripItem[]
		{
			this.contextMenu
		});
		this.lb_country.MouseDown += this.Country_Handler;
		this.Reload();
		// Reload has already run, so a count of at most one means only the fixed entry is present;
		// slot 0 then starts a server list fetch.
		if (type == 0)
		{
			if (this.lb_country.Items == null || this.lb_country.Items.Count <= 1)
			{
				ProgramHelpers.StartServerListFetch();
			}
		}
	}

	private void ContextMenu_Handler(object sender, EventArgs e)
	{
		if (this.type == 0)
		{
			ServerProfile country = (ServerProfile)this.lb_country.SelectedItem;
			if (country != null)
			{
				// An id already in the list is removed; otherwise it is added, creating the list
				// if needed. The favor flag of every profile in the sorted list is then recomputed
				// (1 if listed, 0 if not) and saved before Reload redraws.
				List<string> favorite = AppSettings.GetInstance().GetBypassList();
				if (favorite != null && favorite.Contains(country.id))
				{
					favorite.Remove(country.id);
				}
				else
				{
					if (favorite == null)
					{
						favorite = new List<string>();
					}
					favorite.Add(country.id);
				}
				AppSettings.GetInstance().SetBypassList(favorite);
				List<ServerProfile> ss = AppSettings.GetInstance().GetSortedAppList();
				foreach (ServerProfile c in ss)
				{
					c.favor = ((favorite != null && favorite.Contains(c.id)) ? 1 : 0);
				}
				AppSettings.GetInstance().SetSortedAppList(ss);
				this.Reload();
			}
		}
	}

	private void Country_Handler(object sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Right && e.Button != MouseButtons.Left)
		{
			return;
		}
		// IndexFromPoint returns -1 for a click below the last item, and that click only hides the
		// context menu.
		int index = this.lb_country.IndexFromPoint(e.Location);
		if (index != -1)
		{
			this.lb_country.SelectedIndex = index;
			ServerProfile country = (ServerProfile)this.lb_country.SelectedItem;
			if (country != null)
			{
				if (e.Button == MouseButtons.Right)
				{
					// The fixed entry gets no favorite menu.
					if (country.id.Equals(StringDecoder2.ResolveString(1901957475)))
					{
						return;
					}
					if (this.type == 0)
					{
						List<string> favorite = AppSettings.GetInstance().GetBypassList();
						if (favorite != null && favorite.Contains(country.id))
						{
							this.contextMenu.Text = TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901957500));
							this.contextMenu.Image = AppResources.NotFavoriteImage();
							this.selected = 1;
						}
						else
						{
							this.contextMenu.Text = TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901957440));
							this.contextMenu.Image = AppResources.FavoriteImage();
							this.selected = 2;
						}
						this.contextMenuStrip.Show(Cursor.Position);
						this.contextMenuStrip.Visible = true;
					}
				}
				else if (country.id.Equals(StringDecoder2.ResolveString(1901957475)))
				{
					AppSettings.GetInstance().ClearSlotApp(this.type);
					if (this.parent != null)
					{
						this.parent.ShowSlotApp(this.type);
					}
					this.Close();
				}
				else
				{
					AppSettings.GetInstance().SetSlotApp(this.type, country);
					if (this.parent != null)
					{
						this.parent.ShowSlotApp(this.type);
					}
					this.Close();
				}
			}
		}
		else
		{
			this.contextMenuStrip.Visible = false;
		}
	}

	private void SearchBox_TextChanged2(object sender, EventArgs e)
	{
		string search = this.searchBox.Text;
		// An empty search restores the full cached list. Otherwise both sides are lowercased for a
		// substring match; for example, "ab" matches "Lab" and "ABC".
		if (string.IsNullOrEmpty(search))
		{
			this.lb_country.Items.Clear();
			this.lb_country.Items.AddRange(this.countries.ToArray());
			return;
		}
		string searchTerm = search.ToLower();
		ServerProfile[] matched = (from x in this.countries
		where x.name.ToLower().Contains(searchTerm)
		select x).ToArray<ServerProfile>();
		this.lb_country.Items.Clear();
		this.lb_country.Items.AddRange(matched);
	}

	private void Reload()
	{
		this.countries.Clear();
		// The fixed entry comes first with favor 2, so it always draws with the favorite icon; the
		// slot's stored profiles follow.
		this.countries.Add(new ServerProfile
		{
			id = StringDecoder2.ResolveString(1901957475),
			name = TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901958813)),
			favor = 2
		});
		List<ServerProfile> ss = AppSettings.GetInstance().GetSlotAppList(this.type);
		if (ss != null)
		{
			this.countries.AddRange(ss);
		}
		if (this.countries != null && this.countries.Count > 0)
		{
			// When called off the UI thread, the list update is posted with BeginInvoke. Failures
			// such as a disposed form are ignored.
			if (this.InvokeRequired)
			{
				try
				{
					base.BeginInvoke(new OpenVPNUtils.UtilsHelper.Action(this.ReloadItems), new object[0]);
				}
				catch (ObjectDisposedException)
				{
				}
				catch (Exception)
				{
				}
				return;
			}
			this.ReloadItems();
		}
	}

	private void ReloadItems()
	{
		try
		{
			if (this.countries == null || this.countries.Count == 0)
			{
				return;
			}
			this.lb_country.Items.Clear();
			this.lb_country.Items.AddRange(this.countries.ToArray());
			// The stored choice is marked selected (drawn bold) and becomes the selection, and
			// every other item is unmarked. No match, or an exception, falls back to index 0, the
			// fixed entry.
			ServerProfile last = AppSettings.GetInstance().GetSlotApp(this.type);
			if (last != null)
			{
				try
				{
					for (int i = 0; i < this.lb_country.Items.Count; i++)
					{
						ServerProfile item = this.lb_country.Items[i] as ServerProfile;
						if (item.id.Equals(last.id))
						{
							this.lb_country.SelectedIndex = i;
							item.selected = true;
						}
						else
						{
							item.selected = false;
						}
					}
					if (this.lb_country.SelectedItem == null)
					{
						this.lb_country.SelectedIndex = 0;
					}
				}
				catch (Exception)
				{
					this.lb_country.SelectedIndex = 0;
				}
			}
			else
			{
				this.lb_country.SelectedIndex = 0;
			}
		}
		catch (Exception)
		{
		}
	}

	private void ListBox1_DrawItem(object sender, DrawItemEventArgs e)
	{
		if (e.Index == -1)
		{
			return;
		}
		// The event args are rebuilt with the selection bit cleared and a light-gray background,
		// so the selected row is drawn gray instead of in the system highlight color.
		if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
		{
			e = new DrawItemEventArgs(e.Graphics, e.Font, e.Bounds, e.Index, e.State ^ DrawItemState.Selected, e.ForeColor, Color.LightGray);
		}
		Font arialBoldFont = new Font(e.Font, FontStyle.Bold);
		SolidBrush brush = new SolidBrush(Color.Black);
		ServerProfile lvi = (ServerProfile)((ListBox)sender).Items[e.Index];
		e.DrawBackground();
		Rectangle bounds = e.Bounds;
		Point location = bounds.Location;
		bounds = e.Bounds;
		Rectangle txtBounds = new Rectangle(location, bounds.Size);
		Graphics graphics = e.Graphics;
		Image favIcon = (lvi.favor > 0) ? AppResources.FavoriteImage() : AppResources.NotFavoriteImage();
		bounds = e.Bounds;
		int x = bounds.Left + 5;
		bounds = e.Bounds;
		graphics.DrawImage(favIcon, x, bounds.Top, 16, 16);
		txtBounds.X += 24;
		txtBounds.Width -= 24;
		string title = string.Empty;
		// Names longer than 35 characters are cut to 35 plus a suffix.
		if (lvi.name.Length > 35)
		{
			title = lvi.name.Substring(0, 35) + StringDecoder2.ResolveString(1901970572);
		}
		else
		{
			title = lvi.name;
		}
		e.Graphics.DrawString(title, lvi.selected ? arialBoldFont : e.Font, brush, txtBounds, StringFormat.GenericDefault);
		e.DrawFocusRectangle();
	}

	/// <summary>
	/// Closing on Deactivate dismisses the picker when the user clicks elsewhere.
	/// </summary>
	private void Form1_Deactivate(object sender, EventArgs e)
	{
		this.Exit();
	}

	private void Exit()
	{
		base.Close();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.lb_country = new ListBox();
		this.lb_search = new Label();
		this.searchBox = new PlaceholderTextBox();
		base.SuspendLayout();
		this.lb_country.BackColor = Color.White;
		this.lb_country.BorderStyle = BorderStyle.FixedSingle;
		this.lb_country.DrawMode = DrawMode.OwnerDrawFixed;
		this.lb_country.Font = new Font(StringDecoder2.ResolveString(1901973582), 10.875f, FontStyle.Regular, GraphicsUnit.Point, 0);
		this.lb_country.FormattingEnabled = true;
		this.lb_country.ItemHeight = 25;
		this.lb_country.Location = new Point(0, 39);
		this.lb_country.Margin = new Padding(4, 4, 4, 4);
		this.lb_country.Name = StringDecoder2.ResolveString(1901958820);
		this.lb_country.Size = new Size(768, 602);
		this.lb_country.TabIndex = 1;
		this.lb_country.DrawItem += this.ListBox1_DrawItem;
		this.lb_country.SelectedIndexChanged += delegate(object obj, EventArgs a)
		{
		};
		this.lb_search.Location = new Point(13, 664);
		this.lb_search.Margin = new Padding(4, 0, 4, 0);
		this.lb_search.Name = StringDecoder2.ResolveString(1901958860);
		this.lb_search.Size = new Size(559, 24);
		this.lb_search.TabIndex = 2;
		this.lb_search.Text = StringDecoder2.ResolveString(1901958865);
		this.searchBox.BorderStyle = BorderStyle.FixedSingle;
		this.searchBox.Font = new Font(StringDecoder2.ResolveString(1901973582), 10.875f, FontStyle.Regular, GraphicsUnit.Point, 0);
		this.searchBox.Location = new Point(0, 0);
		this.searchBox.Margin = new Padding(4);
		this.searchBox.Name = StringDecoder2.ResolveString(1901958684);
		this.searchBox.Size = new Size(768, 36);
		this.searchBox.TabIndex = 0;
		this.searchBox.SetPlaceholderColor(Color.Gray);
		this.searchBox.SetPlaceholderText(StringDecoder2.ResolveString(1901958700));
		this.searchBox.TextChanged += this.SearchBox_TextChanged2;
		base.AutoScaleDimensions = new SizeF(11f, 24f);
		base.AutoScaleMode = AutoScaleMode.Font;
		this.BackColor = Color.White;
		base.ClientSize = new Size(770, 697);
		base.Controls.Add(this.lb_search);
		base.Controls.Add(this.lb_country);
		base.Controls.Add(this.searchBox);
		this.FormBorderStyle = FormBorderStyle.None;
		base.Margin = new Padding(4, 4, 4, 4);
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = StringDecoder2.ResolveString(1901958705);
		base.StartPosition = FormStartPosition.Manual;
		this.Text = StringDecoder2.ResolveString(1901958705);
		base.Deactivate += this.Form1_Deactivate;
		base.ResumeLayout(false);
		base.PerformLayout();
	}

	private readonly ContextMenuStrip contextMenuStrip;

	private ToolStripMenuItem contextMenu;

	private int type;

	private int selected = -1;

	private MainForm parent;

	private List<ServerProfile> countries = new List<ServerProfile>();

	private IContainer components;

	private PlaceholderTextBox searchBox;

	private ListBox lb_country;

	private Label lb_search;
}
