/*
 * Defines the shared data shapes: a catalog of tables with typed columns, a chart query model
 * built on table aliases, and dashboard filters together with the user's selection for each
 * filter. Queries refer to tables through an alias. A filter target pairs a chart id with an
 * alias-qualified column, so it only has meaning against that chart's query. The records compare
 * by value, which the tests rely on when they assert whole filters and targets.
 */
namespace Cyrodor.Analytics.Contracts;

public enum AnalyticsFieldType { Text, String, Number, Date, Boolean, Enum }

public enum AnalyticsFilterOperator
{
    Equals, NotEquals, In, NotIn, Contains, StartsWith, GreaterThan, GreaterThanOrEqual, LessThan,
    LessThanOrEqual, IsEmpty, IsNotEmpty, IsNull, IsNotNull, InList, NotInList
}

public enum AnalyticsFilterControlKind { Auto, SingleValue, MultiValue, Dropdown, DateRange, NumberRange, Operator, Values }
public enum AnalyticsFilterPlacement { MainDashboard, DetailPage }
public enum AnalyticsDashboardFilterMode { Simple, Manual }
public enum AnalyticsCalculation { None, Count, Sum, Average, Min, Max }

public sealed record AnalyticsTableRef(string Schema, string Name);
public sealed record AnalyticsFieldRef(string TableAlias, string Column);
public sealed record AnalyticsTableSource(string Alias, AnalyticsTableRef Table);
public sealed record AnalyticsJoin(AnalyticsTableSource RightTable);
public sealed record AnalyticsSelection(AnalyticsFieldRef? Field, AnalyticsCalculation Calculation);
public sealed record AnalyticsSort(AnalyticsFieldRef Field, bool Descending);
/// <summary>
/// As the engine tests expect, In and NotIn put their operands in Values, comparisons use Value,
/// and IsEmpty-style operators use neither.
/// </summary>
public sealed record AnalyticsFilter(AnalyticsFieldRef Field, AnalyticsFilterOperator Operator, string? Value, IReadOnlyList<string>? Values);

/// <summary>
/// The lists start empty rather than null, so filters and joins can be appended without null
/// checks.
/// </summary>
public sealed class AnalyticsQuery
{
    public required AnalyticsTableSource Source { get; set; }
    public List<AnalyticsJoin> Joins { get; set; } = [];
    public List<AnalyticsSelection> Selections { get; set; } = [];
    public List<AnalyticsFilter> Filters { get; set; } = [];
    public List<AnalyticsSort> Sorts { get; set; } = [];
    public int? Limit { get; set; }
}

/// <summary>
/// ReferenceLabel, when set, names a label column for this column; such a column is discovered with
/// a Values control and the InList operator.
/// </summary>
public sealed record AnalyticsColumn(string Name, string DisplayName, AnalyticsFieldType FieldType, string? ReferenceLabel);
public sealed record AnalyticsTable(AnalyticsTableRef Id, string DisplayName, IReadOnlyList<AnalyticsColumn> Columns);
public sealed record AnalyticsCatalog(IReadOnlyList<AnalyticsTable> Tables);

public sealed record AnalyticsDashboardFilterTarget(Guid DashboardItemId, AnalyticsFieldRef Field);

/// <summary>
/// In Simple mode, MatchColumn, optionally narrowed by MatchTable, picks the target columns; in
/// Manual mode, Targets lists them directly.
/// </summary>
public sealed record AnalyticsDashboardFilter(
    Guid Id,
    string Name,
    string? Description,
    AnalyticsDashboardFilterMode Mode,
    string? MatchColumn,
    AnalyticsFieldType FieldType,
    AnalyticsFilterOperator Operator,
    IReadOnlyList<AnalyticsDashboardFilterTarget> Targets,
    AnalyticsTableRef? MatchTable,
    AnalyticsFilterControlKind ControlKind,
    AnalyticsFilterPlacement Placement);

/// <summary>
/// Only the part matching the control is read: Values for multi-value lists, From, To and
/// DatePreset for ranges, Value for single values, and Enabled for operators that take no operand.
/// </summary>
public sealed class AnalyticsDashboardFilterSelection
{
    public string? Value { get; set; }
    public List<string>? Values { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? DatePreset { get; set; }
    public bool Enabled { get; set; }
}
