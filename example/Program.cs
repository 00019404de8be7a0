/*
 * Builds a two-table catalog and two chart queries, then runs the dashboard filter pipeline over
 * them. Saved filters are merged with filters discovered from the charts' columns and ordered for
 * the main dashboard. One chart's query is then rewritten with the user's selections, and each
 * saved filter's selection is summarised. The same catalog and chart list go to every call, so
 * filter targets resolve against the same table aliases. The fixed date passed to Apply anchors
 * relative presets: with 2026-03-15, "last7days" is expected to become OrderDate >= 2026-03-09 and
 * OrderDate < 2026-03-16.
 */
using Cyrodor.Analytics.Contracts;
using Cyrodor.Analytics.Core.DashboardFilters;

// A sales table whose RegionId column has a reference label, and a region table.
var sales = new AnalyticsTableRef("dbo", "Sales");
var region = new AnalyticsTableRef("dbo", "Region");
var catalog = new AnalyticsCatalog(
[
    new AnalyticsTable(sales, "Sales",
    [
        new("OrderDate", "Order date", AnalyticsFieldType.Date, null),
        new("Amount", "Amount", AnalyticsFieldType.Number, null),
        new("Status", "Status", AnalyticsFieldType.String, null),
        new("RegionId", "Region", AnalyticsFieldType.Number, "Name")
    ]),
    new AnalyticsTable(region, "Regions", [new("Id", "Id", AnalyticsFieldType.Number, null), new("Name", "Region name", AnalyticsFieldType.Text, null)])
]);

// Two charts: sales by region (joined) and sales by day.
var byRegion = new AnalyticsDashboardChartQuery(Guid.NewGuid(), new AnalyticsQuery
{
    Source = new("s", sales),
    Joins = [new(new("r", region))],
    Selections = [new(new("r", "Name"), AnalyticsCalculation.None), new(new("s", "Amount"), AnalyticsCalculation.Sum)]
});
var byDay = new AnalyticsDashboardChartQuery(Guid.NewGuid(), new AnalyticsQuery
{
    Source = new("s", sales),
    Selections = [new(new("s", "OrderDate"), AnalyticsCalculation.None), new(new("s", "Status"), AnalyticsCalculation.None)]
});
IReadOnlyList<AnalyticsDashboardChartQuery> charts = [byRegion, byDay];

// Two saved filters; the rest are discovered from the charts' columns.
AnalyticsDashboardFilter Saved(string name, string column, AnalyticsFieldType type, AnalyticsFilterOperator op) =>
    new(Guid.NewGuid(), name, null, AnalyticsDashboardFilterMode.Simple, column, type, op, [], sales,
        AnalyticsFilterControlKind.Auto, AnalyticsFilterPlacement.MainDashboard);
// Both saved filters name Sales as MatchTable, so their column resolves to that table even where
// another table has a column of the same name.
var period = Saved("Order date", "OrderDate", AnalyticsFieldType.Date, AnalyticsFilterOperator.Equals);
var status = Saved("Status", "Status", AnalyticsFieldType.String, AnalyticsFilterOperator.In);
// ResolveFilters runs first because it merges saved and discovered filters; MainFilters then
// orders that merged list for display.
var filters = AnalyticsDashboardFilterDiscovery.MainFilters(
    AnalyticsDashboardFilterDiscovery.ResolveFilters([period, status], charts, catalog), charts, catalog);

Console.WriteLine("Dashboard filters:");
foreach (var filter in filters)
{
    // An Auto kind is resolved from operator and type, so the date filter with Equals shows as
    // DateRange and the status filter with In shows as MultiValue.
    Console.WriteLine($"  {filter.Name} ({AnalyticsDashboardFilterSelectionHelper.GetControlKind(filter)})");
}

// Each entry fills only the part its control reads: DatePreset for the date range and Values for
// the multi-value list.
var selections = new Dictionary<Guid, AnalyticsDashboardFilterSelection>
{
    [period.Id] = new() { DatePreset = "last7days" },
    [status.Id] = new() { Values = ["Open", "Closed"] }
};
var query = AnalyticsDashboardFilterEngine.Apply(
    byDay.DashboardItemId, byDay.Query, filters, selections, charts, catalog, new DateOnly(2026, 3, 15));

Console.WriteLine("Sales by day, filtered:");
foreach (var filter in query.Filters)
{
    // List filters carry Values and comparison filters carry a single Value, so the line prints
    // whichever one is set.
    Console.WriteLine($"  {filter.Field.TableAlias}.{filter.Field.Column} {filter.Operator} {filter.Value ?? string.Join(", ", filter.Values ?? [])}");
}

Console.WriteLine("Summaries:");
foreach (var filter in new[] { period, status })
{
    Console.WriteLine($"  {filter.Name}: {AnalyticsDashboardFilterSelectionHelper.Summary(filter, selections[filter.Id])}"
        + $" / {AnalyticsDashboardFilterSelectionHelper.Summary(filter, selections[filter.Id], arabic: true)}");
}
