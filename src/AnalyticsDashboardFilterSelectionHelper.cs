/*
 * Turns a dashboard filter definition plus a user's selection into a control kind, an active flag,
 * a validation message and a display summary. GetControlKind is the hub: IsActive, Validate and
 * Summary each branch on its result, and Validate and Summary skip inactive selections. Date
 * presets resolve to inclusive day ranges against an injectable "today". Malformed date input
 * raises ArgumentException inside ResolveDateRange, which Validate catches and returns as the
 * message. Summary text is English unless the arabic flag selects the Arabic strings.
 */
using Cyrodor.Analytics.Contracts;
using System.Globalization;

namespace Cyrodor.Analytics.Core.DashboardFilters;

public static class AnalyticsDashboardFilterSelectionHelper
{
    /// <summary>
    /// An explicit ControlKind wins; Auto is inferred from the operator first, then the field type.
    /// For example, Date with Equals gives DateRange, while Date with NotEquals falls through to
    /// SingleValue.
    /// </summary>
    public static AnalyticsFilterControlKind GetControlKind(AnalyticsDashboardFilter filter)
    {
        if (filter.ControlKind != AnalyticsFilterControlKind.Auto)
        {
            return filter.ControlKind;
        }

        if (filter.Operator is AnalyticsFilterOperator.In or AnalyticsFilterOperator.NotIn)
        {
            return AnalyticsFilterControlKind.MultiValue;
        }

        // Any operator other than In, NotIn, Equals and NotEquals, such as Contains, GreaterThan
        // or IsEmpty, gets a single input regardless of field type.
        if (filter.Operator is not AnalyticsFilterOperator.Equals and not AnalyticsFilterOperator.NotEquals)
        {
            return AnalyticsFilterControlKind.SingleValue;
        }

        return filter.FieldType switch
        {
            AnalyticsFieldType.Enum or AnalyticsFieldType.String => AnalyticsFilterControlKind.MultiValue,
            AnalyticsFieldType.Date when filter.Operator == AnalyticsFilterOperator.Equals => AnalyticsFilterControlKind.DateRange,
            AnalyticsFieldType.Number when filter.Operator == AnalyticsFilterOperator.Equals => AnalyticsFilterControlKind.NumberRange,
            _ => AnalyticsFilterControlKind.SingleValue
        };
    }

    /// <summary>
    /// A null selection is never active. Validate and Summary rely on this to treat it as "no
    /// constraint" and to use selection! afterwards.
    /// </summary>
    public static bool IsActive(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection? selection)
    {
        if (selection is null)
        {
            return false;
        }

        return GetControlKind(filter) switch
        {
            AnalyticsFilterControlKind.MultiValue => SelectedValues(selection).Count > 0,
            AnalyticsFilterControlKind.DateRange => !string.IsNullOrWhiteSpace(selection.DatePreset)
                && selection.DatePreset != "custom" || !string.IsNullOrWhiteSpace(selection.From)
                || !string.IsNullOrWhiteSpace(selection.To),
            AnalyticsFilterControlKind.NumberRange => !string.IsNullOrWhiteSpace(selection.From)
                || !string.IsNullOrWhiteSpace(selection.To),
            _ => filter.Operator is AnalyticsFilterOperator.IsEmpty or AnalyticsFilterOperator.IsNotEmpty
                ? selection.Enabled
                : !string.IsNullOrWhiteSpace(selection.Value)
        };
    }

    /// <summary>
    /// When Values is null the single Value is used instead. Nulls are dropped and ordinal
    /// duplicates removed, so ["a","a",null,"b"] yields two values. Empty strings are kept.
    /// </summary>
    public static List<string> SelectedValues(AnalyticsDashboardFilterSelection selection)
    {
        return (selection.Values ?? [selection.Value!])
            .Where(value => value is not null)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    public static string? Validate(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection)
    {
        // An inactive selection always validates, returning null, because it applies no
        // constraint.
        if (!IsActive(filter, selection))
        {
            return null;
        }

        var kind = GetControlKind(filter);
        if (kind == AnalyticsFilterControlKind.MultiValue)
        {
            // The cap counts distinct non-null values, so 101 entries with one repeat still pass.
            return SelectedValues(selection).Count <= 100 ? null : "Choose no more than 100 values.";
        }

        if (kind == AnalyticsFilterControlKind.DateRange)
        {
            // ResolveDateRange throws ArgumentException for an unknown preset or a date not in
            // yyyy-MM-dd; the catch turns either into the returned message.
            try
            {
                if (filter.FieldType != AnalyticsFieldType.Date)
                {
                    return "Date ranges require a date field.";
                }

                var (from, to) = ResolveDateRange(selection);
                if (from.HasValue && to.HasValue && from.Value > to.Value)
                {
                    return "The start date must be on or before the end date.";
                }

                // An end date equal to DateOnly.MaxValue is rejected even when the range is
                // otherwise ordered.
                return to.HasValue && to.Value == DateOnly.MaxValue
                    ? "Choose an end date before 9999-12-31."
                    : null;
            }
            catch (ArgumentException exception)
            {
                return exception.Message;
            }
        }

        if (kind == AnalyticsFilterControlKind.NumberRange)
        {
            if (filter.FieldType != AnalyticsFieldType.Number)
            {
                return "Number ranges require a numeric field.";
            }

            // Blank bounds parse successfully as null, so a one-sided range like "5" to blank is
            // valid and the ordering check is skipped.
            var parsedFrom = TryNumber(selection.From, out var from);
            var parsedTo = TryNumber(selection.To, out var to);
            return !parsedFrom || !parsedTo
                ? "Enter valid numeric bounds."
                : from.HasValue && to.HasValue && from > to
                    ? "The minimum must not exceed the maximum."
                    : null;
        }

        return null;
    }

    /// <summary>
    /// Passing today fixes the reference day; otherwise the local system date is used. Ranges are
    /// inclusive at both ends, so last7days spans today minus six days through today, seven days in
    /// total.
    /// </summary>
    public static (DateOnly? From, DateOnly? To) ResolveDateRange(
        AnalyticsDashboardFilterSelection selection,
        DateOnly? today = null)
    {
        var now = today ?? DateOnly.FromDateTime(DateTime.Today);
        var monthStart = new DateOnly(now.Year, now.Month, 1);
        // The preset is lower-cased, so "Today" and "today" both match. A blank or "custom" preset
        // parses From and To, and either may come back null.
        return selection.DatePreset?.ToLowerInvariant() switch
        {
            null or "" or "custom" => (ParseDate(selection.From), ParseDate(selection.To)),
            "today" => (now, now),
            "last7days" => (now.AddDays(-6), now),
            "last30days" => (now.AddDays(-29), now),
            "thismonth" => (monthStart, monthStart.AddMonths(1).AddDays(-1)),
            "lastmonth" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "thisyear" => (new DateOnly(now.Year, 1, 1), new DateOnly(now.Year, 12, 31)),
            _ => throw new ArgumentException("Choose a valid date period.")
        };
    }

    public static string Summary(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection? selection, bool arabic = false)
    {
        if (!IsActive(filter, selection))
        {
            return arabic ? "كل القيم" : "All values";
        }

        switch (GetControlKind(filter))
        {
            case AnalyticsFilterControlKind.MultiValue:
                // Negated operators get an "Excludes: " prefix before the comma-joined distinct
                // values.
                return (filter.Operator is AnalyticsFilterOperator.NotEquals or AnalyticsFilterOperator.NotIn
                    ? arabic ? "باستثناء: " : "Excludes: "
                    : string.Empty) + string.Join(", ", SelectedValues(selection!));
            case AnalyticsFilterControlKind.DateRange:
                // A named preset shows its display name rather than the resolved dates. An
                // unrecognised preset shows as a custom range.
                return string.IsNullOrWhiteSpace(selection!.DatePreset) || selection.DatePreset == "custom"
                    ? RangeSummary(selection.From, selection.To, arabic)
                    : DatePresetName(selection.DatePreset, arabic);
            case AnalyticsFilterControlKind.NumberRange:
                return RangeSummary(selection!.From, selection.To, arabic);
            default:
                return filter.Operator switch
                {
                    AnalyticsFilterOperator.IsEmpty => arabic ? "فارغ" : "Is empty",
                    AnalyticsFilterOperator.IsNotEmpty => arabic ? "غير فارغ" : "Is not empty",
                    _ => ComparisonName(filter.Operator, arabic) + " " + selection!.Value
                };
        }
    }

    public static string DatePresetName(string preset, bool arabic = false)
    {
        return preset.ToLowerInvariant() switch
        {
            "today" => arabic ? "اليوم" : "Today",
            "last7days" => arabic ? "آخر 7 أيام" : "Last 7 days",
            "last30days" => arabic ? "آخر 30 يوماً" : "Last 30 days",
            "thismonth" => arabic ? "هذا الشهر" : "This month",
            "lastmonth" => arabic ? "الشهر الماضي" : "Last month",
            "thisyear" => arabic ? "هذا العام" : "This year",
            _ => arabic ? "فترة مخصصة" : "Custom range"
        };
    }

    public static string ComparisonName(AnalyticsFilterOperator op, bool arabic = false) => op switch
    {
        AnalyticsFilterOperator.Equals => arabic ? "يساوي" : "Equals",
        AnalyticsFilterOperator.NotEquals => arabic ? "لا يساوي" : "Does not equal",
        AnalyticsFilterOperator.Contains => arabic ? "يحتوي على" : "Contains",
        AnalyticsFilterOperator.StartsWith => arabic ? "يبدأ بـ" : "Starts with",
        AnalyticsFilterOperator.GreaterThan => ">",
        AnalyticsFilterOperator.GreaterThanOrEqual => "≥",
        AnalyticsFilterOperator.LessThan => "<",
        AnalyticsFilterOperator.LessThanOrEqual => "≤",
        AnalyticsFilterOperator.IsEmpty => arabic ? "فارغ" : "Is empty",
        AnalyticsFilterOperator.IsNotEmpty => arabic ? "غير فارغ" : "Is not empty",
        _ => op.ToString()
    };

    /// <summary>
    /// Blank bounds show a placeholder, so From "5" with a blank To renders "5 – Any end".
    /// </summary>
    private static string RangeSummary(string? from, string? to, bool arabic) =>
        (string.IsNullOrWhiteSpace(from) ? arabic ? "أي بداية" : "Any start" : from)
        + " – "
        + (string.IsNullOrWhiteSpace(to) ? arabic ? "أي نهاية" : "Any end" : to);

    private static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Exact invariant-culture parsing accepts only four-digit-year ISO-style dates. Anything
        // else throws instead of returning null, so callers can tell bad input apart from an empty
        // bound.
        return DateOnly.TryParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed
            : throw new ArgumentException("Enter dates in yyyy-MM-dd format.");
    }

    private static bool TryNumber(string? value, out decimal? number)
    {
        number = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
        // whitespace, but no thousands separators; "1e3" parses as 1000.
        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        number = parsed;
        return true;
    }
}
