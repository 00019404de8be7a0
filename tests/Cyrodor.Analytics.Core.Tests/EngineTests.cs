/*
 * Exercises the filter engine against the fixture's two charts. It covers listing a chart's
 * fields, resolving which chart columns a filter targets, and applying filters to a chart query,
 * both from plain string values and from structured selections. Results are compared as whole
 * records, so alias, operator, value and order all matter. In every case here, the chart's own
 * filters stay ahead of the added ones.
 */
namespace Cyrodor.Analytics.Core.Tests;

public class EngineTests
{
    [Fact]
    public void GetFields_lists_source_then_joined_columns_and_nothing_for_unknown_tables()
    {
        var fields = AnalyticsDashboardFilterEngine.GetFields(ChartA, QueryA(), Catalog);

        // Each key is the alias and the column joined by a bar, with the source table's columns
        // ahead of the joined table's.
        Assert.Equal(["s|Id", "s|OrderDate", "s|Amount", "s|Status", "s|RegionId", "r|Id", "r|Name"], fields.Select(field => field.Key));
        Assert.Equal(Region, fields[^1].Table);
        // A source table that is missing from the catalog yields no fields rather than an error.
        Assert.Empty(AnalyticsDashboardFilterEngine.GetFields(ChartA, new AnalyticsQuery { Source = new("m", new("dbo", "Missing")) }, Catalog));
    }

    [Fact]
    public void ResolveTargets_matches_by_column_or_keeps_valid_manual_targets()
    {
        var status = Filter("status", Type.String, Op.Equals);
        // Matching ignores case and uses each chart's own alias: s in chart A and o in chart B.
        Assert.Equal(
            [new(ChartA, new("s", "Status")), new(ChartB, new("o", "Status"))],
            AnalyticsDashboardFilterEngine.ResolveTargets(status, Charts(), Catalog));

        var manual = Filter("", Type.Number, Op.Equals) with
        {
            Mode = AnalyticsDashboardFilterMode.Manual,
            Targets = [new(ChartA, new("s", "Amount")), new(ChartA, new("s", "Id")), new(ChartB, new("o", "Status")), new(Guid.NewGuid(), new("s", "Amount"))]
        };
        // Of the four manual targets only chart A's s.Amount is kept; the String column and the
        // target on an unknown chart are among those dropped.
        Assert.Equal([new(ChartA, new("s", "Amount"))], AnalyticsDashboardFilterEngine.ResolveTargets(manual, Charts(), Catalog));
    }

    [Fact]
    public void ResolveTargets_needs_a_column_that_resolves_to_one_table()
    {
        var id = Filter("Id", Type.Number, Op.Equals);
        // Id exists in both tables, so without a MatchTable the column is ambiguous and nothing
        // matches.
        Assert.Empty(AnalyticsDashboardFilterEngine.ResolveTargets(id, Charts(), Catalog));
        // The table match ignores case, and only chart A joins Region, so only its r.Id is
        // targeted.
        Assert.Equal([new(ChartA, new("r", "Id"))], AnalyticsDashboardFilterEngine.ResolveTargets(id with { MatchTable = new("DBO", "region") }, Charts(), Catalog));
        Assert.Empty(AnalyticsDashboardFilterEngine.ResolveTargets(id with { MatchColumn = " " }, Charts(), Catalog));
        // A blank column gives no targets, and neither does a type that differs from the column's,
        // here Text against a Number.
        Assert.Empty(AnalyticsDashboardFilterEngine.ResolveTargets(id with { FieldType = Type.Text, MatchTable = Sales }, Charts(), Catalog));
    }

    [Fact]
    public void Apply_values_appends_active_filters_after_the_charts_own()
    {
        var status = Filter("Status", Type.String, Op.Equals);
        var named = Filter("Name", Type.Text, Op.IsNotEmpty);
        var date = Filter("OrderDate", Type.Date, Op.Equals);
        var query = QueryA();

        // Values are trimmed, so " Open " becomes Open, and the blank date value adds no filter.
        // IsNotEmpty needs no value and is applied anyway.
        var result = AnalyticsDashboardFilterEngine.Apply(ChartA, query, [status, named, date],
            new Dictionary<Guid, string?> { [status.Id] = " Open ", [date.Id] = "  " }, Charts(), Catalog);

        Assert.Equal(
            [query.Filters[0], new(new("s", "Status"), Op.Equals, "Open", null), new(new("r", "Name"), Op.IsNotEmpty, null, null)],
            result.Filters);
        // Apply returns a new query, and the input keeps its single filter.
        Assert.Single(query.Filters);
        Assert.Equal(query.Selections, result.Selections);
        // Chart B does not join Region, so the Name filter has no column to target there.
        Assert.Empty(AnalyticsDashboardFilterEngine.Apply(ChartB, QueryB(), [named], new Dictionary<Guid, string?>(), Charts(), Catalog).Filters);
    }

    [Fact]
    public void Apply_selections_turns_each_control_into_query_filters()
    {
        var status = Filter("Status", Type.String, Op.In);
        var date = Filter("OrderDate", Type.Date, Op.Equals);
        var amount = Filter("Amount", Type.Number, Op.Equals);
        var selections = new Dictionary<Guid, AnalyticsDashboardFilterSelection>
        {
            [status.Id] = new() { Values = ["Open", null!, "Open", "Closed"] },
            [date.Id] = new() { DatePreset = "last7days" },
            [amount.Id] = new() { From = "10", To = " 20 " }
        };

        // The fixed today, 2026-03-15, anchors the preset: last7days covers 03-09 to 03-15
        // inclusive and is emitted as >= 03-09 and < 03-16.
        var result = AnalyticsDashboardFilterEngine.Apply(ChartB, QueryB(), [status, date, amount], selections, Charts(), Catalog, new DateOnly(2026, 3, 15));

        Assert.Equal(5, result.Filters.Count);
        Assert.Equal(Op.In, result.Filters[0].Operator);
        // The null entry and the repeated Open are dropped, keeping first-seen order.
        Assert.Equal(["Open", "Closed"], result.Filters[0].Values!);
        // Dates get an exclusive next-day upper bound, while numbers get an inclusive maximum with
        // the bound trimmed.
        Assert.Equal(
            [new(new("o", "OrderDate"), Op.GreaterThanOrEqual, "2026-03-09", null), new(new("o", "OrderDate"), Op.LessThan, "2026-03-16", null),
             new(new("o", "Amount"), Op.GreaterThanOrEqual, "10", null), new(new("o", "Amount"), Op.LessThanOrEqual, "20", null)],
            result.Filters.Skip(1));
    }

    [Fact]
    public void Apply_selections_excludes_skips_inactive_and_rejects_invalid()
    {
        var status = Filter("Status", Type.String, Op.NotEquals);
        var empty = Filter("Amount", Type.Number, Op.IsEmpty, AnalyticsFilterControlKind.SingleValue);
        var idle = Filter("Name", Type.Text, Op.Contains);
        var selections = new Dictionary<Guid, AnalyticsDashboardFilterSelection>
        {
            [status.Id] = new() { Value = "Open" },
            [empty.Id] = new() { Enabled = true },
            [idle.Id] = new() { Value = " " }
        };

        var result = AnalyticsDashboardFilterEngine.Apply(ChartA, QueryA(), [status, empty, idle], selections, Charts(), Catalog);

        // Index 0 is chart A's own filter, and the NotEquals single value is rewritten as NotIn
        // with a one-item list.
        Assert.Equal(Op.NotIn, result.Filters[1].Operator);
        Assert.Equal(["Open"], result.Filters[1].Values!);
        // IsEmpty takes no operand and is applied only because Enabled is set.
        Assert.Equal(new AnalyticsFilter(new("s", "Amount"), Op.IsEmpty, null, null), result.Filters[2]);
        // The Contains filter has a blank value, so it is inactive and adds nothing.
        Assert.Equal(3, result.Filters.Count);

        var date = Filter("OrderDate", Type.Date, Op.Equals) with { Name = "Order date" };
        var invalid = new Dictionary<Guid, AnalyticsDashboardFilterSelection> { [date.Id] = new() { From = "2026-02-01", To = "2026-01-01" } };
        var error = Assert.Throws<ArgumentException>(() => AnalyticsDashboardFilterEngine.Apply(ChartA, QueryA(), [date], invalid, Charts(), Catalog));
        // Validation errors are raised as ArgumentException, with the filter's name as a prefix to
        // the message.
        Assert.StartsWith("Order date: The start date", error.Message);
    }
}
