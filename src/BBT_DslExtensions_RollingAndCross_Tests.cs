/*
 * Checks that BBT_DslSpec.ParseFromConfigJson turns the rolling, cross and field-selecting source
 * forms of the expression language into their typed expression nodes. The rolling_mean and
 * rolling_std kinds both produce one rolling expression type, and the test reads its Operator to
 * tell the two apart. Cross up and cross down produce separate types, each holding a left and a
 * right operand.
 */
using BestBackTester;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_DslExtensions_RollingAndCross_Tests
{
    [Fact]
    public void Parse_RollingMean_Alias_CreatesRollingExpressionWithMeanOp()
    {
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "rolling_mean",
      "expr": { "kind": "source", "data_source": "SPX_MINUTE" },
      "window": { "unit": "minutes", "size": 20 }
    }
  }
}
""";
        // The alias kind rolling_mean is not a type of its own and is expected to produce the
        // general rolling expression.
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var expr = Assert.IsType<BBT_DslRollingExpression>(spec.Expression);
        // The comparison ignores case, so only the operator word is pinned, not its casing.
        Assert.Equal("mean", expr.Operator, ignoreCase: true);
    }

    [Fact]
    public void Parse_RollingStd_Alias_CreatesRollingExpressionWithStdOp()
    {
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "rolling_std",
      "expr": { "kind": "source", "data_source": "SPX_MINUTE" },
      "window": { "unit": "minutes", "size": 20 }
    }
  }
}
""";
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var expr = Assert.IsType<BBT_DslRollingExpression>(spec.Expression);
        Assert.Equal("std", expr.Operator, ignoreCase: true);
    }

    [Fact]
    public void Parse_CrossUp_Succeeds()
    {
        // The output type is Bool, and the right operand is itself a nested ema over the same
        // source, so parsing must recurse into both sides.
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Bool",
    "expression": {
      "kind": "cross_up",
      "left": { "kind": "source", "data_source": "SPX_MINUTE" },
      "right": { "kind": "ema", "expr": { "kind": "source", "data_source": "SPX_MINUTE" }, "period": 20 }
    }
  }
}
""";
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var cross = Assert.IsType<BBT_DslCrossUpExpression>(spec.Expression);
        // Only the presence of both operands is checked, not their concrete types.
        Assert.NotNull(cross.Left); Assert.NotNull(cross.Right);
    }

    [Fact]
    public void Parse_CrossDown_Succeeds()
    {
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Bool",
    "expression": {
      "kind": "cross_down",
      "left": { "kind": "source", "data_source": "SPX_MINUTE" },
      "right": { "kind": "ema", "expr": { "kind": "source", "data_source": "SPX_MINUTE" }, "period": 20 }
    }
  }
}
""";
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var cross = Assert.IsType<BBT_DslCrossDownExpression>(spec.Expression);
        Assert.NotNull(cross.Left); Assert.NotNull(cross.Right);
    }

    [Fact]
    public void Parse_Source_SpxMinute_FieldOpen_Succeeds()
    {
        // Unlike the other sources in these tests, this one names a field, which the parser must
        // keep on the source expression.
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": { "kind": "source", "data_source": "SPX_MINUTE", "field": "open" }
  }
}
""";

        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var src = Assert.IsType<BBT_DslSourceExpression>(spec.Expression);
        Assert.Equal("SPX_MINUTE", src.DataSource, ignoreCase: true);
        Assert.Equal("open", src.Field, ignoreCase: true);
    }
}
