using System;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>The program's working folder, where it writes its logs, statistics and unpacked helper files.</summary>
internal static class EndpointConfig
{
	private static readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VpnClient");

	/// <summary>The full path of a file in the working folder (the folder itself when none is named), which is created on first use.</summary>
	public static string GetPath(string fileName = "")
	{
		Directory.CreateDirectory(folder);
		return Path.Combine(folder, fileName);
	}

	/// <summary>Unpacks a gzip resource as UTF-8 text.</summary>
	public static string DecompressResource(byte[] data)
	{
		using (GZipStream stream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
		using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
		{
			return reader.ReadToEnd();
		}
	}
}
