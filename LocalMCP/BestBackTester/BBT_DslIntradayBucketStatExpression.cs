namespace BestBackTester;

/// <summary>
/// A statistic of each intraday minute bucket over past days: over lookback_years or a fixed
/// from_date..to_date range, optionally only on the weekdays of WeekdayBitmask (bit 0 = Sunday).
/// </summary>
public sealed class BBT_DslIntradayBucketStatExpression(
    string dataSource, string metric, int? lookbackYears, DateOnly? fromDate, DateOnly? toDate, int? weekdayBitmask) : BBT_DslExpression
{
    public override string Kind => "intraday_bucket_stat";

    public string DataSource { get; } = dataSource;

    public string Metric { get; } = metric;

    public int? LookbackYears { get; } = lookbackYears;

    public DateOnly? FromDate { get; } = fromDate;

    public DateOnly? ToDate { get; } = toDate;

    public int? WeekdayBitmask { get; } = weekdayBitmask;
}
