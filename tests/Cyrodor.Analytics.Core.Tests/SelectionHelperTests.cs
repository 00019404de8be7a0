/*
 * Tests the selection helper on its own. It covers which control a filter uses, whether a
 * selection is active and valid, how date presets become inclusive ranges, which values are taken
 * from a list, and how a selection is summarised in English and Arabic. Date and Amount are both
 * Equals filters, so with Auto they use a date range and a number range.
 */
using static Cyrodor.Analytics.Core.DashboardFilters.AnalyticsDashboardFilterSelectionHelper;
using Selection = Cyrodor.Analytics.Contracts.AnalyticsDashboardFilterSelection;

namespace Cyrodor.Analytics.Core.Tests;

public class SelectionHelperTests
{
    private static readonly AnalyticsDashboardFilter Date = Filter("OrderDate", Type.Date, Op.Equals);
    private static readonly AnalyticsDashboardFilter Amount = Filter("Amount", Type.Number, Op.Equals);

    [Fact]
    public void Helper_picks_the_control_and_checks_a_selection()
    {
        var selection = new Selection { DatePreset = "ThisMonth" };

        Assert.Equal(Kind.DateRange, GetControlKind(Date));
        Assert.True(IsActive(Date, selection));
        Assert.Null(Validate(Date, selection));
        // Preset names match regardless of case, and February 2024 ends on the 29th because it is
        // a leap year.
        Assert.Equal((new DateOnly(2024, 2, 1), new DateOnly(2024, 2, 29)), ResolveDateRange(selection, new DateOnly(2024, 2, 10)));
        // Nulls and repeats are dropped, keeping first-seen order.
        Assert.Equal(["a", "b"], SelectedValues(new Selection { Values = ["a", null!, "a", "b"] }));
    }

    [Fact]
    public void GetControlKind_keeps_an_explicit_kind_and_derives_auto_from_operator_then_type()
    {
        // An explicit kind wins. Auto checks the operator first (In gives MultiValue, GreaterThan
        // gives SingleValue), then the type: Enum gives a list, Equals on Number or Date gives a
        // range, and other operators on a date give a single value.
        Assert.Equal(Kind.Dropdown, GetControlKind(Date with { ControlKind = Kind.Dropdown }));
        Assert.Equal(Kind.MultiValue, GetControlKind(Amount with { Operator = Op.In }));
        Assert.Equal(Kind.SingleValue, GetControlKind(Amount with { Operator = Op.GreaterThan }));
        Assert.Equal(Kind.MultiValue, GetControlKind(Amount with { FieldType = Type.Enum, Operator = Op.NotEquals }));
        Assert.Equal(Kind.NumberRange, GetControlKind(Amount));
        Assert.Equal(Kind.SingleValue, GetControlKind(Date with { Operator = Op.NotEquals }));
    }

    [Fact]
    public void IsActive_reads_the_part_of_the_selection_that_the_control_uses()
    {
        var empty = Filter("Name", Type.Text, Op.IsEmpty);

        Assert.False(IsActive(Date, null));
        // A custom preset needs at least one bound to count as active.
        Assert.False(IsActive(Date, new Selection { DatePreset = "custom" }));
        Assert.True(IsActive(Date, new Selection { DatePreset = "custom", To = "2026-01-01" }));
        // A range control ignores Value and reads only From and To.
        Assert.False(IsActive(Amount, new Selection { Value = "5" }));
        Assert.True(IsActive(Amount, new Selection { To = "5" }));
        Assert.False(IsActive(empty, new Selection { Value = "x" }));
        // Operators with no operand are active only when Enabled is set.
        Assert.True(IsActive(empty, new Selection { Enabled = true }));
        // A multi-value control reads Values, so an empty list is inactive even with Value set;
        // SelectedValues falls back to Value when Values is null.
        Assert.False(IsActive(Amount with { Operator = Op.In }, new Selection { Values = [], Value = "x" }));
        Assert.Equal(["x"], SelectedValues(new Selection { Value = "x" }));
    }

    [Fact]
    public void Validate_reports_each_invalid_selection()
    {
        var many = new Selection { Values = Enumerable.Range(0, 101).Select(i => i.ToString()).ToList() };

        // 101 values exceed the limit of 100.
        Assert.Equal("Choose no more than 100 values.", Validate(Amount with { Operator = Op.In }, many));
        Assert.Equal("Date ranges require a date field.", Validate(Amount with { ControlKind = Kind.DateRange }, new Selection { DatePreset = "today" }));
        Assert.Equal("The start date must be on or before the end date.", Validate(Date, new Selection { From = "2026-02-01", To = "2026-01-31" }));
        // Dates must be in ISO yyyy-MM-dd form, and unknown preset names are rejected.
        Assert.Equal("Enter dates in yyyy-MM-dd format.", Validate(Date, new Selection { From = "01/02/2026" }));
        Assert.Equal("Choose a valid date period.", Validate(Date, new Selection { DatePreset = "yesterday" }));
        // 9999-12-31 is DateOnly.MaxValue, and an end date on that day is rejected.
        Assert.Equal("Choose an end date before 9999-12-31.", Validate(Date, new Selection { To = "9999-12-31" }));
        Assert.Equal("Number ranges require a numeric field.", Validate(Date with { ControlKind = Kind.NumberRange }, new Selection { From = "1" }));
        // A thousands separator makes a bound invalid, while surrounding spaces and exponent form,
        // as in " 1e2 ", are accepted.
        Assert.Equal("Enter valid numeric bounds.", Validate(Amount, new Selection { From = "1,000" }));
        Assert.Equal("The minimum must not exceed the maximum.", Validate(Amount, new Selection { From = "5", To = "1" }));
        Assert.Null(Validate(Amount, new Selection { To = " 1e2 " }));
    }

    [Fact]
    public void ResolveDateRange_gives_inclusive_bounds_for_each_preset()
    {
        var today = new DateOnly(2026, 1, 15);
        DateOnly? none = null;

        Assert.Equal((today, today), ResolveDateRange(new Selection { DatePreset = "today" }, today));
        // last30days counts today: 2025-12-17 to 2026-01-15 is 30 days, 15 in December and 15 in
        // January.
        Assert.Equal((new DateOnly(2025, 12, 17), today), ResolveDateRange(new Selection { DatePreset = "last30days" }, today));
        // lastmonth crosses the year boundary into December 2025.
        Assert.Equal((new DateOnly(2025, 12, 1), new DateOnly(2025, 12, 31)), ResolveDateRange(new Selection { DatePreset = "lastmonth" }, today));
        Assert.Equal((new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31)), ResolveDateRange(new Selection { DatePreset = "thisyear" }, today));
        // A lone From gives an open end, which is returned as null.
        Assert.Equal((new DateOnly(2026, 1, 2), none), ResolveDateRange(new Selection { From = "2026-01-02" }, today));
    }

    [Fact]
    public void Summary_describes_a_selection_in_english_and_arabic()
    {
        var selection = new Selection { DatePreset = "last7days" };

        Assert.Equal("Last 7 days", Summary(Date, selection));
        Assert.Equal("آخر 7 أيام", Summary(Date, selection, arabic: true));
        // Single-value controls show the comparison name followed by the value.
        Assert.Equal("Equals 42", Summary(Filter("Id", Type.Number, Op.Equals, Kind.SingleValue), new Selection { Value = "42" }));
    }

    [Fact]
    public void Summary_covers_each_control_and_name()
    {
        // A null selection and an empty selection both read as all values.
        Assert.Equal("All values", Summary(Date, null));
        Assert.Equal("كل القيم", Summary(Date, new Selection(), arabic: true));
        Assert.Equal("Excludes: a, b", Summary(Filter("Status", Type.String, Op.NotIn), new Selection { Values = ["a", "b"] }));
        Assert.Equal("باستثناء: a", Summary(Filter("Status", Type.String, Op.NotEquals), new Selection { Value = "a" }, arabic: true));
        // A missing bound is shown with a placeholder phrase for any end or any start.
        Assert.Equal("2026-01-01 – Any end", Summary(Date, new Selection { DatePreset = "custom", From = "2026-01-01" }));
        Assert.Equal("أي بداية – 5", Summary(Amount, new Selection { To = "5" }, arabic: true));
        Assert.Equal("Is empty", Summary(Filter("Name", Type.Text, Op.IsEmpty), new Selection { Enabled = true }));
        Assert.Equal("يحتوي على x", Summary(Filter("Name", Type.Text, Op.Contains), new Selection { Value = "x" }, arabic: true));
        // An unknown preset name falls back to Custom range, and an operator with no phrase shows
        // its enum name.
        Assert.Equal("Custom range", DatePresetName("Yesterday"));
        Assert.Equal("InList", ComparisonName(Op.InList));
    }
}
