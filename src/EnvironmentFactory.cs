using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

/// <summary>The one WebView2 environment the web panels share, with its data under the user's local application data.</summary>
internal static class EnvironmentFactory
{
	private static Task<CoreWebView2Environment> environment;

	public static Task<CoreWebView2Environment> GetEnvironmentAsync()
	{
		if (environment == null)
		{
			string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VpnClient", "WebView2");
			environment = CoreWebView2Environment.CreateAsync(null, dataDir);
		}
		return environment;
	}
}
