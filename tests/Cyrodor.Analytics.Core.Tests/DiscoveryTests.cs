/*
 * Checks against the shared fixture how filters are discovered from chart columns, merged with
 * saved filters, and ordered for the main dashboard.
 */
namespace Cyrodor.Analytics.Core.Tests;

public class DiscoveryTests
{
    [Fact]
    public void Discover_offers_one_filter_per_physical_column_with_a_stable_id()
    {
        var filters = AnalyticsDashboardFilterDiscovery.Discover(Charts(), Catalog);

        // Expected order is the source table's columns first, then the joined table's columns.
        Assert.Equal(["Sales.Id", "Sales.OrderDate", "Sales.Amount", "Sales.RegionId", "Region.Id", "Region.Name"],
            filters.Select(filter => filter.MatchTable!.Name + "." + filter.MatchColumn));
        // Chart B alone yields the Sales filters with the same ids, so an id depends on table and
        // column, not on which charts exist.
        Assert.Equal(filters.Take(4).Select(filter => filter.Id), AnalyticsDashboardFilterDiscovery.Discover([new(ChartB, QueryB())], Catalog).Select(filter => filter.Id));
        Assert.Equal(6, filters.Select(filter => filter.Id).Distinct().Count());
        // RegionId has a reference label, so it gets a Values control with InList. OrderDate gets
        // an Operator control with IsNull and takes the column's display name.
        Assert.Equal((Kind.Values, Op.InList), (filters[3].ControlKind, filters[3].Operator));
        Assert.Equal((Kind.Operator, Op.IsNull, "Order date"), (filters[1].ControlKind, filters[1].Operator, filters[1].Name));
    }

    [Fact]
    public void ResolveFilters_keeps_saved_filters_and_drops_discovered_ones_they_cover()
    {
        var region = Filter("RegionId", Type.Number, Op.IsNull, Kind.Operator);
        var contains = Filter("Name", Type.Text, Op.Contains, Kind.Operator);

        var filters = AnalyticsDashboardFilterDiscovery.ResolveFilters([region, contains], Charts(), Catalog);

        // The saved RegionId filter is kept but switched to the Values kind, and the discovered
        // filters for RegionId and Name are dropped as covered.
        Assert.Equal(region with { ControlKind = Kind.Values }, filters[0]);
        Assert.Same(contains, filters[1]);
        Assert.Equal(["Id", "OrderDate", "Amount", "Id"], filters.Skip(2).Select(filter => filter.MatchColumn));
    }

    [Fact]
    public void MainFilters_puts_detail_filters_first_then_selected_main_filters_by_reach()
    {
        var name = Filter("Name", Type.Text, Op.Equals);
        var amount = Filter("Amount", Type.Number, Op.Equals);
        var date = Filter("OrderDate", Type.Date, Op.Equals);
        var detail = Filter("Id", Type.Number, Op.Equals, placement: AnalyticsFilterPlacement.DetailPage);
        var status = Filter("Status", Type.String, Op.Equals);

        var ordered = AnalyticsDashboardFilterDiscovery.MainFilters([name, amount, date, detail, status], Charts(), Catalog);

        // Detail-page filters lead. Status, selected by both charts, comes before Date and Name,
        // and Amount, which appears only under a Sum, is left out.
        Assert.Equal([detail, status, date, name], ordered);
    }
}
