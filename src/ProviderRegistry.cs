/*
 * Builds a fixed, ordered list of three server managers that share one context, and hands out that
 * same list rather than a copy.
 */
using System.Collections.Generic;

internal sealed class ProviderRegistry
{
	private List<IServerManager> providers;

	public ProviderRegistry(AppContext context)
	{
		providers = new List<IServerManager>();
		providers.Add(new ServerSelector(context));
		providers.Add(new ServerSelector2(context));
		providers.Add(new FastestServerPicker(context));
	}

	public IList<IServerManager> GetProviders()
	{
		return providers;
	}
}
