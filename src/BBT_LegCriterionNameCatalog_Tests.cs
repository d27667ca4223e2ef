/*
 * Checks that BBT_LegCriterionNameCatalog.NormalizeToCanonicalName maps loose criterion names to
 * canonical ones. Matching ignores case, and the two boolean arguments choose between canonical
 * names when an alias is ambiguous. An unknown name returns null rather than throwing.
 */
using BBT_McpServer.Specs;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_LegCriterionNameCatalog_Tests
{
    [Fact]
    public void NormalizeToCanonicalName_Maps_Delta_Aliases()
    {
        Assert.Equal("Delta", BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("delta", false, false));
        Assert.Equal("Delta", BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("DELTA", false, false));
    }

    [Fact]
    public void NormalizeToCanonicalName_Maps_Premium_Aliases_To_FixedOrRange()
    {
        // The same alias, premium, gives Fixed Premium when the third argument is false and
        // Premium Range when it is true.
        Assert.Equal("Fixed Premium", BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("premium", false, false));
        Assert.Equal("Premium Range", BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("premium", false, true));
        Assert.Equal("Premium Range", BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("premium_range", false, true));
    }

    [Fact]
    public void NormalizeToCanonicalName_Maps_StrikeOffsetPoints_Ambiguous_By_Dependency()
    {
        // The second argument decides the result: false gives Strike Offset and true gives Leg to
        // Leg Strike Offset.
        Assert.Equal("Strike Offset", BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("strike_offset_points", false, false));
        Assert.Equal("Leg to Leg Strike Offset", BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("strike_offset_points", true, false));
    }

    [Fact]
    public void NormalizeToCanonicalName_Rejects_Unknown()
    {
        // Null, not an exception, is the signal that a name is not in the catalog.
        Assert.Null(BBT_LegCriterionNameCatalog.NormalizeToCanonicalName("totally_unknown", false, false));
    }
}
