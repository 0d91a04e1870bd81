using System.Collections.Generic;

namespace JalraVia.Model
{
	/// <summary>The local proxy's settings: its port, LAN sharing and the system-proxy mode (global or PAC).</summary>
	public sealed class Configuration
	{
		public bool enabled;

		public bool global;

		public int localPort = 1080;

		public bool shareOverLan;

		public bool useOnlinePac;

		public string pacUrl;

		public List<Server> configs = new List<Server>();
	}
}
