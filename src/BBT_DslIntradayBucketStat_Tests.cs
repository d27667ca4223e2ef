/*
 * Checks how BBT_DslSpec.ParseFromConfigJson parses the intraday_bucket_stat expression. The tests
 * cover the two date windows: lookback_years, or a fixed from_date and to_date. They also cover
 * the metric name and the optional weekday filter. A weekday given as a short name or a number
 * becomes a bitmask with one bit set at position 1 << day. A spec with neither kind of window is
 * rejected with an error naming lookback_years.
 */
using System;
using BestBackTester;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_DslIntradayBucketStat_Tests
{
    [Fact]
    public void Parse_IntradayBucketStat_Succeeds()
    {
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "intraday_bucket_stat",
      "data_source": "SPX_MINUTE",
      "metric": "close_minus_open",
      "lookback_years": 3
    }
  }
}
""";
        // This is the minimal accepted form: a data source, a metric and a lookback in years.
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        Assert.NotNull(spec);
        Assert.IsType<BBT_DslIntradayBucketStatExpression>(spec.Expression);
    }

    [Fact]
    public void Parse_IntradayBucketStat_MinuteCloseMinusOpen_Succeeds()
    {
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "intraday_bucket_stat",
      "data_source": "SPX_MINUTE",
      "metric": "minute_close_minus_open",
      "lookback_years": 3
    }
  }
}
""";
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        Assert.NotNull(spec);
        var expr = Assert.IsType<BBT_DslIntradayBucketStatExpression>(spec.Expression);
        // The metric string is read back as given, case aside, so no fixed list of metrics is
        // pinned here.
        Assert.Equal("minute_close_minus_open", expr.Metric, ignoreCase: true);
    }

    [Fact]
    public void Parse_IntradayBucketStat_FixedRange_Succeeds()
    {
        // This uses a fixed calendar range in place of lookback_years.
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "intraday_bucket_stat",
      "data_source": "SPX_MINUTE",
      "metric": "close_minus_open",
      "from_date": "2022-01-01",
      "to_date": "2022-12-31"
    }
  }
}
""";
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var expr = Assert.IsType<BBT_DslIntradayBucketStatExpression>(spec.Expression);
        // With a fixed range, LookbackYears stays null and both dates parse to DateOnly. Without a
        // weekday key, WeekdayBitmask is null rather than a mask of all days.
        Assert.Null(expr.LookbackYears);
        Assert.Equal(new DateOnly(2022, 1, 1), expr.FromDate);
        Assert.Equal(new DateOnly(2022, 12, 31), expr.ToDate);
        Assert.Null(expr.WeekdayBitmask);
    }

    [Fact]
    public void Parse_IntradayBucketStat_WeekdayFilter_Succeeds()
    {
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "intraday_bucket_stat",
      "data_source": "SPX_MINUTE",
      "metric": "close_minus_open",
      "lookback_years": 3,
      "weekday": "Mo"
    }
  }
}
""";
        // The short name Mo maps to day 1, giving mask 1 << 1 = 2.
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var expr = Assert.IsType<BBT_DslIntradayBucketStatExpression>(spec.Expression);

        // Monday => (1<<1)=2
        Assert.Equal(2, expr.WeekdayBitmask);
    }

    [Fact]
    public void Parse_IntradayBucketStat_WeekdayFilter_Numeric_UiConvention_1IsMon_Succeeds()
    {
        // UI-style convention: 1=Mon ... 5=Fri, 6=Sat, 0=Sun
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "intraday_bucket_stat",
      "data_source": "SPX_MINUTE",
      "metric": "close_minus_open",
      "lookback_years": 3,
      "weekday": 1
    }
  }
}
""";
        // Numeric 1 gives 1 << 1 = 2, the same mask as the name Mo.
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var expr = Assert.IsType<BBT_DslIntradayBucketStatExpression>(spec.Expression);

        // Monday => (1<<1)=2
        Assert.Equal(2, expr.WeekdayBitmask);
    }

    [Fact]
    public void Parse_IntradayBucketStat_WeekdayFilter_Numeric_DayOfWeekConvention_0IsSun_Succeeds()
    {
        // .NET DayOfWeek convention: 0=Sun, 1=Mon
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "intraday_bucket_stat",
      "data_source": "SPX_MINUTE",
      "metric": "close_minus_open",
      "lookback_years": 3,
      "weekday": 0
    }
  }
}
""";
        // Numeric 0 gives 1 << 0 = 1. For 0 and 1 the UI and DayOfWeek conventions name the same
        // day, so these two tests do not tell the conventions apart.
        var spec = BBT_DslSpec.ParseFromConfigJson(dsl);
        var expr = Assert.IsType<BBT_DslIntradayBucketStatExpression>(spec.Expression);

        // Sunday => (1<<0)=1
        Assert.Equal(1, expr.WeekdayBitmask);
    }

    [Fact]
    public void Parse_IntradayBucketStat_Rejects_MissingRangeAndLookback()
    {
        const string dsl = """
{
  "dslSpec": {
    "engineVersion": "1",
    "outputType": "Decimal",
    "expression": {
      "kind": "intraday_bucket_stat",
      "data_source": "SPX_MINUTE",
      "metric": "close_minus_open"
    }
  }
}
""";

        // A spec with neither a range nor a lookback must throw, and the message must mention
        // lookback_years.
        var ex = Assert.Throws<ArgumentException>(() => BBT_DslSpec.ParseFromConfigJson(dsl));
        Assert.Contains("lookback_years", ex.Message, StringComparison.OrdinalIgnoreCase);
    }
}
