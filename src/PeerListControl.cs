using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

/// <summary>
/// The virtual-LAN tab: joins a room on the room server through its UdpSession, lists the devices
/// seen in the room, sends files to a peer and asks before taking a peer's files.
/// </summary>
internal sealed class PeerListControl : UserControl
{
	private readonly UdpSession session;

	private readonly TextBox roomBox = new TextBox { Width = 200 };

	private readonly Button connectButton = new Button { Text = "Join", AutoSize = true };

	private readonly Button sendButton = new Button { Text = "Send files", AutoSize = true };

	private readonly Label statusLabel = new Label { AutoSize = true };

	private readonly ListView peerList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

	private readonly ListBox logList = new ListBox { Dock = DockStyle.Bottom, Height = 90 };

	private readonly Timer refreshTimer = new Timer { Interval = 2000 };

	/// <summary>The room server's host and port; user is the session's label, password the adapter it runs on.</summary>
	public PeerListControl(string host, int port, string user, string password)
	{
		session = new UdpSession(host, port, user, password);
		peerList.Columns.Add("Address", 140);
		peerList.Columns.Add("MAC", 140);
		peerList.Columns.Add("Last seen", 120);
		FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
		bar.Controls.Add(new Label { Text = "Room code", AutoSize = true });
		bar.Controls.Add(roomBox);
		bar.Controls.Add(connectButton);
		bar.Controls.Add(sendButton);
		bar.Controls.Add(statusLabel);
		Controls.Add(peerList);
		Controls.Add(logList);
		Controls.Add(bar);
		connectButton.Click += (sender, e) => ToggleRoom();
		sendButton.Click += (sender, e) => SendToSelectedPeer();
		refreshTimer.Tick += (sender, e) => ShowPeers();
		session.AddStatusListener((state, message) => OnUiThread(() => statusLabel.Text = message));
		session.AddMessageListener(message => OnUiThread(() => logList.Items.Insert(0, message)));
		session.GetLocalBridge().AddIncomingHandler(info => OnUiThread(() => AskToReceive(info)));
		Disposed += (sender, e) =>
		{
			refreshTimer.Dispose();
			if (session.IsRunning()) session.Disconnect();
		};
	}

	private void ToggleRoom()
	{
		if (session.IsRunning())
		{
			session.Disconnect();
			refreshTimer.Stop();
			return;
		}
		ulong machineId = BitConverter.ToUInt64(FrameCodec.HashToBytes16(Environment.MachineName), 0);
		ulong deviceId = BitConverter.ToUInt64(FrameCodec.HashToBytes16(Environment.MachineName + "/" + Environment.UserName), 0);
		session.Connect(roomBox.Text.Trim(), machineId, deviceId);
		refreshTimer.Start();
	}

	private void ShowPeers()
	{
		peerList.BeginUpdate();
		peerList.Items.Clear();
		foreach (TimedEntry peer in session.GetPeerStatuses())
		{
			peerList.Items.Add(new ListViewItem(new[] { peer.Key ?? string.Empty, peer.Value, peer.Timestamp.ToLongTimeString() }));
		}
		peerList.EndUpdate();
	}

	/// <summary>Sends the chosen files to the selected device, addressed through the room's peer list.</summary>
	private void SendToSelectedPeer()
	{
		if (peerList.SelectedItems.Count == 0) return;
		string address = peerList.SelectedItems[0].Text;
		IPEndPoint target;
		session.TryGetPeerEndPoint(address, out target);
		using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
		{
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			ConnectionInfo job = session.GetLocalBridge().SendFiles(Environment.MachineName, target, dialog.FileNames);
			new ProgressForm(session.GetLocalBridge(), job).Show(this);
		}
	}

	/// <summary>An offer is taken into the Downloads folder when the user agrees, and declined otherwise.</summary>
	private void AskToReceive(ConnectionInfo info)
	{
		FileTransferHub hub = session.GetLocalBridge();
		// Seen: the sender stops re-offering and the offer no longer expires while the user decides.
		hub.AbortIncoming(info.Id);
		string files = string.Join(", ", info.Peers.Select(p => p.Name));
		if (MessageBox.Show(this, info.Hostname + " sends " + files + ". Accept?", "Files", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
		{
			hub.ExpireIncoming(info.Id);
			return;
		}
		hub.AcceptIncoming(info.Id, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
		new ProgressForm(hub, info).Show(this);
	}

	private void OnUiThread(Action action)
	{
		if (IsDisposed || !IsHandleCreated) return;
		BeginInvoke(action);
	}
}
