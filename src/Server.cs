namespace JalraVia.Model
{
	/// <summary>One relay server of the local proxy's list: its address, port, cipher method and password.</summary>
	public sealed class Server
	{
		public string server;

		public int server_port;

		public string password;

		public string method;

		/// <summary>Address and port, the key that statistics and caches file this server under.</summary>
		public string GetUniqueKey()
		{
			return server + ":" + server_port;
		}

		public string GetFormattedName()
		{
			return GetUniqueKey();
		}
	}
}
