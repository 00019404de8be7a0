/*
 * Lists the columns each dashboard chart's query can reach, decides which charts a dashboard
 * filter applies to, and adds active filter values to a copy of one chart's query. GetFields walks
 * the query's source table and joined tables through the catalog. ResolveTargets uses those field
 * lists either to check a filter's stored targets or to find one matching column per chart by
 * name. Both Apply overloads call ResolveTargets for each filter that has a usable value, keep the
 * target for the given chart, and append the resulting conditions after the query's own filters.
 */
using System.Globalization;
using Cyrodor.Analytics.Contracts;

namespace Cyrodor.Analytics.Core.DashboardFilters;

public static class AnalyticsDashboardFilterEngine
{
    /// <summary>
    /// Fields come out in query order: the source table's columns first, then each join's right
    /// table in join order, each tagged with the alias the query uses. A table missing from the
    /// catalog adds nothing, so an unknown table shrinks the list rather than failing. A table
    /// joined twice appears twice, once under each alias.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFieldOption> GetFields(
        Guid dashboardItemId,
        AnalyticsQuery query,
        AnalyticsCatalog catalog)
    {
        var fields = new List<AnalyticsDashboardFieldOption>();
        AddTableFields(fields, dashboardItemId, query.Source.Alias, query.Source.Table, catalog);
        foreach (var join in query.Joins)
        {
            AddTableFields(fields, dashboardItemId, join.RightTable.Alias, join.RightTable.Table, catalog);
        }
        return fields;
    }

    public static IReadOnlyList<AnalyticsDashboardFilterTarget> ResolveTargets(
        AnalyticsDashboardFilter filter,
        IEnumerable<AnalyticsDashboardChartQuery> charts,
        AnalyticsCatalog catalog)
    {
        var items = charts.ToList();
        // Manual mode keeps a stored target only if its chart is in the list and that chart's
        // query still exposes the same alias and column with the filter's field type. DistinctBy
        // keeps the first surviving target per chart. ToDictionary throws if two charts share a
        // DashboardItemId.
        if (filter.Mode == AnalyticsDashboardFilterMode.Manual)
        {
            var fieldsByItem = items.ToDictionary(
                chart => chart.DashboardItemId,
                chart => GetFields(
                    chart.DashboardItemId,
                    chart.Query,
                    catalog));
            return filter.Targets
                .Where(target =>
                    fieldsByItem.TryGetValue(target.DashboardItemId, out var fields) &&
                    fields.Any(field =>
                        SameField(field.Field, target.Field) &&
                        field.FieldType == filter.FieldType))
                .DistinctBy(target => target.DashboardItemId)
                .ToList();
        }

        // Automatic matching needs a column name. Without one, no chart is targeted.
        if (string.IsNullOrWhiteSpace(filter.MatchColumn))
        {
            return [];
        }

        // Candidates span all charts and must match the filter's type and have a column name equal
        // to MatchColumn, ignoring case. For example, a column of that name in both a chart's
        // source table and a joined table gives that chart two candidates.
        var candidates = items
            .SelectMany(chart => GetFields(chart.DashboardItemId, chart.Query, catalog))
            .Where(field => field.FieldType == filter.FieldType &&
                            field.Field.Column.Equals(filter.MatchColumn, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var matchTable = filter.MatchTable;
        // With no MatchTable, the table is inferred only when every candidate comes from the same
        // schema-and-name pair, ignoring case. Zero or several distinct tables yield no targets at
        // all.
        if (matchTable is null)
        {
            var tables = candidates
                .Select(field => field.Table)
                .DistinctBy(table => (table.Schema.ToUpperInvariant(), table.Name.ToUpperInvariant()))
                .ToList();
            if (tables.Count != 1)
            {
                return [];
            }
            matchTable = tables[0];
        }

        // A chart is targeted only when exactly one of its fields matches. If it joins the match
        // table twice under two aliases, the column is ambiguous and the chart is left out rather
        // than guessed.
        return candidates
            .Where(field => SameTable(field.Table, matchTable))
            .GroupBy(field => field.DashboardItemId)
            .Where(group => group.Count() == 1)
            .Select(group => new AnalyticsDashboardFilterTarget(group.Key, group.Single().Field))
            .ToList();
    }

    /// <summary>
    /// Takes plain text values keyed by filter Id. The returned query has new lists, so appending
    /// filters leaves the caller's query lists untouched, but the list elements are shared.
    /// </summary>
    public static AnalyticsQuery Apply(
        Guid dashboardItemId,
        AnalyticsQuery query,
        IReadOnlyList<AnalyticsDashboardFilter> filters,
        IReadOnlyDictionary<Guid, string?> values,
        IReadOnlyList<AnalyticsDashboardChartQuery> charts,
        AnalyticsCatalog catalog)
    {
        var merged = new List<AnalyticsFilter>();
        foreach (var filter in filters)
        {
            values.TryGetValue(filter.Id, out var value);
            // IsEmpty and IsNotEmpty apply even with no value and always send null. Any other
            // operator is skipped when its value is absent, empty or whitespace, and is sent
            // trimmed otherwise.
            var nullOperator = filter.Operator is AnalyticsFilterOperator.IsEmpty or AnalyticsFilterOperator.IsNotEmpty;
            if (!nullOperator && string.IsNullOrWhiteSpace(value)) continue;

            // Targets are resolved against the whole chart set because automatic matching depends
            // on it. Only the entry for this dashboardItemId is used, and a filter that misses
            // this chart adds nothing.
            var target = ResolveTargets(filter, charts, catalog)
                .FirstOrDefault(candidate => candidate.DashboardItemId == dashboardItemId);
            if (target is null) continue;
            merged.Add(new AnalyticsFilter(target.Field, filter.Operator, nullOperator ? null : value?.Trim(), null));
        }

        // The query's own filters stay first and dashboard conditions follow in filter order.
        // Sorts and limit carry over unchanged.
        var effective = new AnalyticsQuery
        {
            Source = query.Source,
            Joins = query.Joins.ToList(),
            Selections = query.Selections.ToList()
        };
        var filterList = new List<AnalyticsFilter>(query.Filters.Count + merged.Count);
        filterList.AddRange(query.Filters);
        filterList.AddRange(merged);
        effective.Filters = filterList;
        effective.Sorts = query.Sorts.ToList();
        effective.Limit = query.Limit;
        return effective;
    }

    /// <summary>
    /// Selections missing or reported inactive are skipped. An active selection that fails
    /// validation throws an ArgumentException prefixed with the filter name, before targets are
    /// resolved, so it throws even when the filter does not reach this chart.
    /// </summary>
    public static AnalyticsQuery Apply(
        Guid dashboardItemId,
        AnalyticsQuery query,
        IReadOnlyList<AnalyticsDashboardFilter> filters,
        IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> selections,
        IReadOnlyList<AnalyticsDashboardChartQuery> charts,
        AnalyticsCatalog catalog,
        DateOnly? today = null)
    {
        var merged = new List<AnalyticsFilter>();
        foreach (var filter in filters)
        {
            if (!selections.TryGetValue(filter.Id, out var selection) ||
                !AnalyticsDashboardFilterSelectionHelper.IsActive(filter, selection))
            {
                continue;
            }
            var error = AnalyticsDashboardFilterSelectionHelper.Validate(filter, selection);
            if (error is not null)
            {
                throw new ArgumentException($"{filter.Name}: {error}");
            }
            var target = ResolveTargets(filter, charts, catalog)
                .FirstOrDefault(candidate => candidate.DashboardItemId == dashboardItemId);
            if (target is null)
            {
                continue;
            }
            switch (AnalyticsDashboardFilterSelectionHelper.GetControlKind(filter))
            {
                case AnalyticsFilterControlKind.MultiValue:
                case AnalyticsFilterControlKind.Dropdown:
                    // Both controls can carry several values, so the filter's own operator is reduced
                    // to In or NotIn. NotEquals and NotIn become NotIn, and every other operator
                    // becomes In.
                    merged.Add(new AnalyticsFilter(
                        target.Field,
                        filter.Operator is AnalyticsFilterOperator.NotEquals or AnalyticsFilterOperator.NotIn
                            ? AnalyticsFilterOperator.NotIn
                            : AnalyticsFilterOperator.In,
                        null,
                        AnalyticsDashboardFilterSelectionHelper.SelectedValues(selection)));
                    break;
                case AnalyticsFilterControlKind.DateRange:
                    // The optional today argument is passed through to ResolveDateRange, and
                    // either bound may come back null, leaving that side open.
                    var (fromDate, toDate) = AnalyticsDashboardFilterSelectionHelper.ResolveDateRange(selection, today);
                    if (fromDate is not null)
                    {
                        merged.Add(new AnalyticsFilter(
                            target.Field,
                            AnalyticsFilterOperator.GreaterThanOrEqual,
                            fromDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            null));
                    }
                    // The end date is inclusive, so it becomes a LessThan on the following day. A
                    // To of the 31st becomes LessThan the 1st, which still keeps timestamps late
                    // on the 31st.
                    if (toDate is not null)
                    {
                        merged.Add(new AnalyticsFilter(
                            target.Field,
                            AnalyticsFilterOperator.LessThan,
                            toDate.Value.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            null));
                    }
                    break;
                // Both number bounds are inclusive and sent as trimmed strings without parsing
                // here. A blank side adds no condition.
                case AnalyticsFilterControlKind.NumberRange:
                    if (!string.IsNullOrWhiteSpace(selection.From))
                    {
                        merged.Add(new AnalyticsFilter(target.Field, AnalyticsFilterOperator.GreaterThanOrEqual, selection.From.Trim(), null));
                    }
                    if (!string.IsNullOrWhiteSpace(selection.To))
                    {
                        merged.Add(new AnalyticsFilter(target.Field, AnalyticsFilterOperator.LessThanOrEqual, selection.To.Trim(), null));
                    }
                    break;
                // Any other control sends the filter's own operator with one trimmed value, or
                // null for IsEmpty and IsNotEmpty.
                default:
                    var nullOperator = filter.Operator is AnalyticsFilterOperator.IsEmpty or AnalyticsFilterOperator.IsNotEmpty;
                    merged.Add(new AnalyticsFilter(
                        target.Field,
                        filter.Operator,
                        nullOperator ? null : selection.Value?.Trim(),
                        null));
                    break;
            }
        }

        var effective = new AnalyticsQuery
        {
            Source = query.Source,
            Joins = query.Joins.ToList(),
            Selections = query.Selections.ToList()
        };
        var filterList = new List<AnalyticsFilter>(query.Filters.Count + merged.Count);
        filterList.AddRange(query.Filters);
        filterList.AddRange(merged);
        effective.Filters = filterList;
        effective.Sorts = query.Sorts.ToList();
        effective.Limit = query.Limit;
        return effective;
    }

    /// <summary>
    /// Uses the first catalog table whose schema and name match, ignoring case. Each column becomes
    /// an option whose field reference uses the query alias, not the table name, alongside the
    /// table's Id for later table comparisons.
    /// </summary>
    private static void AddTableFields(
        ICollection<AnalyticsDashboardFieldOption> fields,
        Guid dashboardItemId,
        string alias,
        AnalyticsTableRef tableRef,
        AnalyticsCatalog catalog)
    {
        var table = catalog.Tables.FirstOrDefault(candidate =>
            candidate.Id.Schema.Equals(tableRef.Schema, StringComparison.OrdinalIgnoreCase) &&
            candidate.Id.Name.Equals(tableRef.Name, StringComparison.OrdinalIgnoreCase));
        if (table is null) return;
        foreach (var column in table.Columns)
        {
            fields.Add(new AnalyticsDashboardFieldOption(
                dashboardItemId,
                new AnalyticsFieldRef(alias, column.Name),
                table.DisplayName,
                column.DisplayName,
                column.FieldType,
                table.Id));
        }
    }

    /// <summary>
    /// Compares alias and column only, so the same table under a different alias counts as a
    /// different field.
    /// </summary>
    private static bool SameField(AnalyticsFieldRef left, AnalyticsFieldRef right) =>
        left.TableAlias.Equals(right.TableAlias, StringComparison.OrdinalIgnoreCase) &&
        left.Column.Equals(right.Column, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ignores case on both schema and name, matching how catalog lookups and the DistinctBy key in
    /// ResolveTargets treat tables.
    /// </summary>
    public static bool SameTable(AnalyticsTableRef left, AnalyticsTableRef right) =>
        left.Schema.Equals(right.Schema, StringComparison.OrdinalIgnoreCase) &&
        left.Name.Equals(right.Name, StringComparison.OrdinalIgnoreCase);
}
