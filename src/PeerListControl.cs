using System.Windows.Forms;

/// <summary>The virtual-LAN tab: the room server it joins and the peers in the room.</summary>
internal sealed class PeerListControl : UserControl
{
	private readonly string host;

	private readonly int port;

	private readonly string user;

	private readonly string password;

	private readonly ListView peerList = new ListView { Dock = DockStyle.Fill, View = View.Details };

	public PeerListControl(string host, int port, string user, string password)
	{
		this.host = host;
		this.port = port;
		this.user = user;
		this.password = password;
		Controls.Add(peerList);
	}
}
