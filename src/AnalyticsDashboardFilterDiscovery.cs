/*
 * Builds the filter list a dashboard shows. ResolveFilters keeps the saved filters, switching some
 * operator controls to value pickers, and appends automatically discovered filters unless a saved
 * filter of the same field type already covers one of their targets. Discover proposes one filter
 * per distinct physical date, number, boolean or text column used by the charts, with an id
 * derived from a SHA-256 hash of that column. MainFilters returns detail-page filters followed by
 * main-dashboard filters ranked by reach and by where their column first appears. All target
 * matching goes through AnalyticsDashboardFilterEngine.ResolveTargets.
 */
using System.Security.Cryptography;
using System.Text;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.DashboardFilters;

public sealed record AnalyticsDashboardChartQuery(Guid DashboardItemId, AnalyticsQuery Query);
public sealed record AnalyticsDashboardFieldOption(Guid DashboardItemId, AnalyticsFieldRef Field, string TableName, string DisplayName, AnalyticsFieldType FieldType, AnalyticsTableRef Table)
{
    /// <summary>
    /// The alias and column are joined with "|", so alias "o" and column "Total" give "o|Total".
    /// </summary>
    public string Key { get { return Field.TableAlias + "|" + Field.Column; } }
}
public static class AnalyticsDashboardFilterDiscovery
{
    public static IReadOnlyList<AnalyticsDashboardFilter> ResolveFilters(
        IReadOnlyList<AnalyticsDashboardFilter> savedFilters,
        IReadOnlyList<AnalyticsDashboardChartQuery> savedCharts,
        AnalyticsCatalog catalog,
        IReadOnlyList<AnalyticsDashboardFilter>? discoveredFilters = null)
    {
        // Saved filters' targets are resolved once here, so each candidate's overlap check below
        // reuses them.
        var savedTargets = savedFilters
            .Select(filter => (filter.FieldType, Targets: AnalyticsDashboardFilterEngine.ResolveTargets(filter, savedCharts, catalog)))
            .ToList();

        return savedFilters.Select(filter => NormalizeReferenceControl(filter, savedCharts, catalog))
            .Concat(
            (discoveredFilters ?? Discover(savedCharts, catalog)).Where(automatic =>
            {
                var targets = AnalyticsDashboardFilterEngine.ResolveTargets(automatic, savedCharts, catalog);
                // A candidate is dropped when any saved filter of the same field type shares at
                // least one target with it, as judged by Contains.
                return !savedTargets.Any(saved =>
                    saved.FieldType == automatic.FieldType &&
                    saved.Targets.Any(targets.Contains));
            }))
            .ToList();
    }

    public static IReadOnlyList<AnalyticsDashboardFilter> Discover(
        IReadOnlyList<AnalyticsDashboardChartQuery> savedCharts,
        AnalyticsCatalog catalog)
    {
        var discovered = new List<AnalyticsDashboardFilter>();

        // Deduplication is by physical key, which ignores the alias, so one column used by several
        // charts yields a single filter; DistinctBy keeps the first field, whose display name is
        // used.
        foreach (var field in savedCharts.SelectMany(chart => AnalyticsDashboardFilterEngine.GetFields(chart.DashboardItemId, chart.Query, catalog))
            .Where(field => field.FieldType is AnalyticsFieldType.Date or AnalyticsFieldType.Number or AnalyticsFieldType.Boolean or AnalyticsFieldType.Text)
            .DistinctBy(field => PhysicalKey(field.Table, field.Field.Column, field.FieldType)))
        {
            // First throws if the table or column is missing from the catalog.
            var reference = catalog.Tables.First(table => table.Id == field.Table).Columns
                .First(column => column.Name.Equals(field.Field.Column, StringComparison.OrdinalIgnoreCase))
                .ReferenceLabel;
            // Columns with a reference label start as value pickers using InList. Other columns
            // start as operator controls set to IsNull. In both cases the value list starts empty.
            var filter = new AnalyticsDashboardFilter(
                StableId(field.Table, field.Field.Column, field.FieldType),
                field.DisplayName,
                null,
                AnalyticsDashboardFilterMode.Simple,
                field.Field.Column,
                field.FieldType,
                reference is null ? AnalyticsFilterOperator.IsNull : AnalyticsFilterOperator.InList,
                [],
                field.Table,
                reference is null ? AnalyticsFilterControlKind.Operator : AnalyticsFilterControlKind.Values,
                AnalyticsFilterPlacement.MainDashboard);

            // A candidate is kept only when at least one chart resolves as its target.
            if (AnalyticsDashboardFilterEngine.ResolveTargets(filter, savedCharts, catalog).Count > 0)
                discovered.Add(filter);
        }

        return discovered;
    }

    private static AnalyticsDashboardFilter NormalizeReferenceControl(
        AnalyticsDashboardFilter filter,
        IReadOnlyList<AnalyticsDashboardChartQuery> charts,
        AnalyticsCatalog catalog)
    {
        // Only operator controls using a null or list operator are candidates for the switch to a
        // value picker; any other filter is returned unchanged.
        if (filter.ControlKind != AnalyticsFilterControlKind.Operator ||
            filter.Operator is not (AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull or AnalyticsFilterOperator.InList or AnalyticsFilterOperator.NotInList))
        {
            return filter;
        }

        var targets = AnalyticsDashboardFilterEngine.ResolveTargets(filter, charts, catalog);
        // The charts' fields are narrowed to those matching a resolved target by both dashboard
        // item id and field reference.
        var possibleTargets = charts.SelectMany(chart => AnalyticsDashboardFilterEngine.GetFields(chart.DashboardItemId, chart.Query, catalog))
            .Where(field => targets.Any(target => target.DashboardItemId == field.DashboardItemId && target.Field == field.Field));
        // If any targeted column has a reference label, the record copy changes only ControlKind
        // to Values and keeps the operator.
        return possibleTargets.Any(field => catalog.Tables.First(table => table.Id == field.Table).Columns
            .First(column => column.Name.Equals(field.Field.Column, StringComparison.OrdinalIgnoreCase))
            .ReferenceLabel is not null)
            ? filter with { ControlKind = AnalyticsFilterControlKind.Values }
            : filter;
    }

    public static IReadOnlyList<AnalyticsDashboardFilter> MainFilters(
        IReadOnlyList<AnalyticsDashboardFilter> filters,
        IReadOnlyList<AnalyticsDashboardChartQuery> savedCharts,
        AnalyticsCatalog catalog)
    {
        var referenced = new List<(AnalyticsDashboardFilter Filter, int TargetCount, int OriginalChartIndex, int SelectionIndex)>();
        foreach (var filter in filters.Where(filter => filter.Placement == AnalyticsFilterPlacement.MainDashboard))
        {
            var targets = AnalyticsDashboardFilterEngine.ResolveTargets(filter, savedCharts, catalog);
            // Charts are scanned in saved order and the scan stops at the first chart where the
            // target column appears as a plain selection with no calculation. The column
            // comparison ignores case. A main filter that never matches is left out of the result.
            for (var i = 0; i < savedCharts.Count; i++)
            {
                var chart = savedCharts[i];
                var target = targets.FirstOrDefault(item => item.DashboardItemId == chart.DashboardItemId);
                if (target is null) continue;
                var selectionIndex = chart.Query.Selections.FindIndex(selection =>
                    selection.Calculation == AnalyticsCalculation.None &&
                    selection.Field is { } field &&
                    field.TableAlias.Equals(target.Field.TableAlias, StringComparison.OrdinalIgnoreCase) &&
                    field.Column.Equals(target.Field.Column, StringComparison.OrdinalIgnoreCase));
                if (selectionIndex >= 0)
                {
                    referenced.Add((filter, targets.Count, i, selectionIndex));
                    break;
                }
            }
        }

        // Example: a filter reaching 3 charts comes before one reaching 2; on a tie, the lower
        // chart index wins, then the earlier selection position.
        return filters.Where(filter => filter.Placement == AnalyticsFilterPlacement.DetailPage)
            .Concat(referenced
                .OrderByDescending(candidate => candidate.TargetCount)
                .ThenBy(candidate => candidate.OriginalChartIndex)
                .ThenBy(candidate => candidate.SelectionIndex)
                .Select(candidate => candidate.Filter))
            .ToList();
    }

    private static (string, string, string, AnalyticsFieldType) PhysicalKey(AnalyticsTableRef table, string column, AnalyticsFieldType type)
    {
        // Invariant uppercasing makes the key case-insensitive, so "dbo.Orders.total" and
        // "DBO.ORDERS.TOTAL" collapse into one key.
        return (table.Schema.ToUpperInvariant(), table.Name.ToUpperInvariant(), column.ToUpperInvariant(), type);
    }

    private static Guid StableId(AnalyticsTableRef table, string column, AnalyticsFieldType type)
    {
        var (schema, name, columnName, fieldType) = PhysicalKey(table, column, type);
        // Length prefixes keep the parts unambiguous: schema "ab" with name "c" gives "2:ab1:c",
        // while "a" with "bc" gives "1:a2:bc". The same column and type always hash to the same
        // Guid, taken from the first 16 bytes of the digest.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{schema.Length}:{schema}{name.Length}:{name}{columnName.Length}:{columnName}:{(int)fieldType}"));
        return new Guid(bytes.AsSpan(0, 16));
    }
}
