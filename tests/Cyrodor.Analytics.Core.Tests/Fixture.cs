/*
 * Supplies the shared test data: a catalog with a Sales and a Region table, two chart queries over
 * Sales with different aliases, and a factory for Simple-mode filters. Both tables have an Id
 * column, which makes a bare Id ambiguous, and RegionId carries a reference label.
 */
namespace Cyrodor.Analytics.Core.Tests;

/// <summary>A sales table joined to regions, and two charts on it.</summary>
internal static class Fixture
{
    public static readonly AnalyticsTableRef Sales = new("dbo", "Sales");
    public static readonly AnalyticsTableRef Region = new("dbo", "Region");
    /// <summary>
    /// The fixed ids let expected targets name each chart.
    /// </summary>
    public static readonly Guid ChartA = Guid.Parse("00000000-0000-0000-0000-00000000000a");
    public static readonly Guid ChartB = Guid.Parse("00000000-0000-0000-0000-00000000000b");

    /// <summary>
    /// Column order here is the order in which fields and discovered filters are expected.
    /// </summary>
    public static readonly AnalyticsCatalog Catalog = new(
    [
        new AnalyticsTable(Sales, "Sales",
        [
            new("Id", "Id", AnalyticsFieldType.Number, null),
            new("OrderDate", "Order date", AnalyticsFieldType.Date, null),
            new("Amount", "Amount", AnalyticsFieldType.Number, null),
            new("Status", "Status", AnalyticsFieldType.String, null),
            new("RegionId", "Region", AnalyticsFieldType.Number, "Name")
        ]),
        new AnalyticsTable(Region, "Regions",
        [
            new("Id", "Id", AnalyticsFieldType.Number, null),
            new("Name", "Region name", AnalyticsFieldType.Text, null)
        ])
    ]);

    // Chart A: sales "s" joined to regions "r", with a filter of its own.
    public static AnalyticsQuery QueryA() => new()
    {
        Source = new("s", Sales),
        Joins = [new(new("r", Region))],
        Selections =
        [
            new(new("s", "Status"), AnalyticsCalculation.None),
            new(new("s", "Amount"), AnalyticsCalculation.Sum),
            new(new("r", "Name"), AnalyticsCalculation.None)
        ],
        Filters = [new(new("s", "Amount"), AnalyticsFilterOperator.GreaterThan, "0", null)]
    };

    // Chart B: sales alone, as "o".
    public static AnalyticsQuery QueryB() => new()
    {
        Source = new("o", Sales),
        Selections =
        [
            new(new("o", "OrderDate"), AnalyticsCalculation.None),
            new(new("o", "Status"), AnalyticsCalculation.None)
        ]
    };

    /// <summary>
    /// Each call builds fresh query objects, so a test that changes one query cannot affect another
    /// test.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardChartQuery> Charts() => [new(ChartA, QueryA()), new(ChartB, QueryB())];

    /// <summary>
    /// The filter's name equals its column, MatchTable is left null, and each call gets a new
    /// random Id, so separate filters have different ids.
    /// </summary>
    public static AnalyticsDashboardFilter Filter(
        string column,
        AnalyticsFieldType type,
        AnalyticsFilterOperator op,
        AnalyticsFilterControlKind kind = AnalyticsFilterControlKind.Auto,
        AnalyticsFilterPlacement placement = AnalyticsFilterPlacement.MainDashboard) =>
        new(Guid.NewGuid(), column, null, AnalyticsDashboardFilterMode.Simple, column, type, op, [], null, kind, placement);
}
