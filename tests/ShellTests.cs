using System.Collections.Generic;
using System.Linq;
using Xunit;

public class ShellTests
{
    [Fact]
    public void CountryGroupsFollowTheCountryTableThenUnknownThenNone()
    {
        List<string> table = ServerListForm.countryNames.Keys.ToList();
        Assert.True(table.Count > 2);
        Assert.Equal(0, CountryRanker.GetRank(" " + table[0].ToUpperInvariant() + " "));
        Assert.True(CountryRanker.GetRank(table[1]) < CountryRanker.GetRank(table[2]));
        Assert.Equal(table.Count, CountryRanker.GetRank("zz-unknown"));
        Assert.Equal(int.MaxValue, CountryRanker.GetRank(""));
        Assert.Equal("zz-unknown", CountryNames.GetDisplayName("ZZ-Unknown"));
        Assert.Equal(ServerListForm.countryNames[table[0]], CountryNames.GetDisplayName(table[0]));
        Assert.Equal("JP", CountryNames.GetBadge(" jp"));
    }

    [Fact]
    public void SelfCheckReportsEachCheckWithItsLevel()
    {
        List<LogEntry> results = new List<LogEntry>();
        SystemChecks.RunAllChecks(results.Add);
        Assert.Equal(6, results.Count);
        Dictionary<string, LogEntry> byName = results.ToDictionary(r => r.message);
        Assert.Equal(OpenVPNUtils.UtilsHelper.LocateOpenVPN() != null ? CheckLevel.Info : CheckLevel.Error, byName["OpenVPN"].source);
        // The licence stand-in refuses, and ProgramHelpers can't start without its secrets.
        Assert.Equal(CheckLevel.Warning, byName["Licence"].source);
        Assert.Equal(CheckLevel.Error, byName["Program folder"].source);
    }
}
