/*
 * Holds the view state for one editable setup field. From builds it from a SetupField and sets
 * DisplayValue as the single edited value. Each later change to DisplayValue runs validation and
 * recomputes the click-index label and range-bar width. Nudging moves the value by one label or
 * one step and stays within the bounds. Text becomes a number through TryPhysical, which turns the
 * anchor label back into its anchor value before it parses digits.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class SetupFieldRow : ObservableObject
{
    /// <summary>
    /// While true, OnDisplayValueChanged does nothing. From sets it around the first assignment, so
    /// loading a value neither validates it nor refreshes twice.
    /// </summary>
    private bool _suppress;

    public string SectionId { get; init; } = string.Empty;
    /// <summary>
    /// ApplyEdits matches rows to document fields by SectionId and Key. From applies this same
    /// "VALUE" fallback when the field's key is blank.
    /// </summary>
    public string Key { get; init; } = "VALUE";
    public string DisplayName { get; init; } = string.Empty;
    public string ShortName { get; init; } = string.Empty;
    public string Corner { get; init; } = string.Empty;
    public string CornerLabel { get; init; } = string.Empty;
    public string Tab { get; init; } = Loc.T("setups.tabOther");
    public string RangeLabel { get; init; } = string.Empty;
    public string? Help { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    public bool SnapToMinimumStep { get; init; } = true;
    /// <summary>
    /// The step used for formatting, click indexes and nudging. From sets it to Step, or to 0 when
    /// Step is null.
    /// </summary>
    public double DisplayStep { get; init; }
    public IReadOnlyList<string>? DiscreteLabels { get; init; }
    public bool IsReadOnly { get; init; }
    public bool ShowClickIndex { get; init; }
    public double? AnchorValue { get; init; }
    public string? AnchorLabel { get; init; }

    /// <summary>
    /// Whether each nudge command can run depends on the current value, so both re-check CanExecute
    /// whenever the text changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NudgeDownCommand))]
    [NotifyCanExecuteChangedFor(nameof(NudgeUpCommand))]
    private string _displayValue = string.Empty;

    [ObservableProperty]
    private string _clicksLabel = string.Empty;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private double _rangeFillWidth;

    /// <summary>
    /// The range bar only appears for editable numeric fields that have both bounds.
    /// </summary>
    public bool HasRange => !IsReadOnly && !HasNamedOptions && Min.HasValue && Max.HasValue;
    public bool HasCorner => !string.IsNullOrWhiteSpace(Corner);
    public bool HasClicksLabel => !string.IsNullOrWhiteSpace(ClicksLabel);
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public bool HasNamedOptions => DiscreteLabels is { Count: > 0 };

    private bool CanNudgeDown() => CanNudge(-1);
    private bool CanNudgeUp() => CanNudge(1);

    public static SetupFieldRow From(SetupField field)
    {
        var row = new SetupFieldRow
        {
            SectionId = field.Id,
            Key = string.IsNullOrWhiteSpace(field.Key) ? "VALUE" : field.Key,
            DisplayName = SetupFieldGroup.Translate(field.Label),
            ShortName = SetupFieldGroup.Translate(string.IsNullOrWhiteSpace(field.ShortLabel) ? field.Label : field.ShortLabel),
            Corner = field.Corner ?? string.Empty,
            CornerLabel = CornerCaption(field.Corner ?? string.Empty),
            Tab = field.Tab,
            RangeLabel = field.RangeCaption ?? string.Empty,
            Help = field.Help,
            Min = field.Min,
            Max = field.Max,
            Step = field.Step,
            SnapToMinimumStep = field.SnapToMinimumStep,
            DisplayStep = field.Step ?? 0,
            DiscreteLabels = field.Labels,
            IsReadOnly = field.IsReadOnly || field.Kind == SetupFieldValueKind.ReadOnly,
            ShowClickIndex = field.ShowClickIndex,
            AnchorValue = field.AnchorValue,
            AnchorLabel = field.AnchorLabel,
        };

        row._suppress = true;
        row.DisplayValue = field.DisplayValue;
        // Computes the click label and bar fill for the first value. TryValidate is not called
        // here, so Error starts out null even if the loaded value is out of range.
        row.RefreshDerived();
        row._suppress = false;
        return row;
    }

    partial void OnDisplayValueChanged(string value)
    {
        if (_suppress)
        {
            return;
        }

        TryValidate();
        RefreshDerived();
    }

    /// <summary>
    /// The Has* flags are computed from these fields, so their change notices must be raised by
    /// hand.
    /// </summary>
    partial void OnClicksLabelChanged(string value) => OnPropertyChanged(nameof(HasClicksLabel));

    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(HasError));

    [RelayCommand]
    private void NudgeDown() => Nudge(-1);

    [RelayCommand]
    private void NudgeUp() => Nudge(1);

    /// <summary>
    /// Direction -1 steps down and +1 steps up. The result always goes through DisplayValue, so
    /// validation and derived values refresh on their own.
    /// </summary>
    public void Nudge(int direction)
    {
        if (direction == 0 || !CanNudge(direction))
        {
            return;
        }

        if (HasNamedOptions && DiscreteLabels is { Count: > 0 } labels)
        {
            // A value that matches no label counts as index 0. For example, with labels Soft,
            // Medium, Hard and value "Medium", +1 gives "Hard", while an unknown value with +1
            // gives "Medium".
            var index = Math.Clamp(Math.Max(0, CurrentNamedIndex()) + direction, 0, labels.Count - 1);
            DisplayValue = labels[index];
            return;
        }

        if (!TryPhysical(out var value))
        {
            return;
        }

        // Falls back from DisplayStep to Step and then to 1. A negative step stops the nudge.
        var step = DisplayStep > 0 ? DisplayStep : Step ?? 1;
        if (step <= 0)
        {
            return;
        }

        var physical = value + (direction * step);
        if (Min is { } min) physical = Math.Max(physical, min);
        if (Max is { } max) physical = Math.Min(physical, max);
        // Snaps onto the grid that starts at Min. For example, Min 0.5, step 0.25 and physical 1.1
        // give (0.6 / 0.25) = 2.4, which rounds to 2, so the result is 1.0.
        if (SnapToMinimumStep && Min is { } snapMin && step > 0)
        {
            physical = snapMin + Math.Round((physical - snapMin) / step, MidpointRounding.AwayFromZero) * step;
        }

        // A result at the anchor shows the anchor label instead of a number. TryPhysical maps that
        // label back, so later nudges and validation still see the number.
        if (AnchorValue is { } anchor && !string.IsNullOrEmpty(AnchorLabel) &&
            Math.Abs(physical - anchor) < 1e-6)
        {
            DisplayValue = AnchorLabel!;
            return;
        }

        DisplayValue = SetupDisplayFormat.FormatNumber(physical, step);
    }

    /// <summary>
    /// Clears Error, then stores the localized message of the first check that fails. Read-only
    /// fields always pass. Bounds allow a 1e-6 tolerance, so rounding noise at Min or Max is not
    /// rejected.
    /// </summary>
    public bool TryValidate()
    {
        Error = null;
        if (IsReadOnly)
        {
            return true;
        }

        if (HasNamedOptions)
        {
            if (CurrentNamedIndex() < 0)
            {
                Error = Loc.T("setups.invalidValue");
                return false;
            }

            return true;
        }

        if (string.IsNullOrWhiteSpace(DisplayValue))
        {
            Error = Loc.T("setups.emptyValue");
            return false;
        }

        if (!TryPhysical(out var value))
        {
            Error = Loc.T("setups.notNumeric");
            return false;
        }

        if (Min is { } min && value < min - 1e-6)
        {
            Error = Loc.T("setups.minValue", SetupDisplayFormat.FormatNumber(min, DisplayStep));
            return false;
        }

        if (Max is { } max && value > max + 1e-6)
        {
            Error = Loc.T("setups.maxValue", SetupDisplayFormat.FormatNumber(max, DisplayStep));
            return false;
        }

        return true;
    }

    private void RefreshDerived()
    {
        // Named-option rows clear the click label and keep their bar fill. Text that does not
        // parse leaves both derived values as they were.
        if (HasNamedOptions || !TryPhysical(out var physical))
        {
            if (HasNamedOptions)
            {
                ClicksLabel = string.Empty;
            }

            return;
        }

        RefreshRangeBar(physical);

        // When clicks are wanted but there is no Min or no positive step, the previous label
        // stays.
        if (!ShowClickIndex || Min is not { } min || DisplayStep <= 0)
        {
            if (!ShowClickIndex)
            {
                ClicksLabel = string.Empty;
            }

            return;
        }

        // For example, Min 0, DisplayStep 0.5 and value 2.0 give idx 4. Max 5 gives nMax 10, so
        // the label is "click 4 of 10". With no Max, only the index is shown.
        var idx = (int)Math.Round((physical - min) / DisplayStep, MidpointRounding.AwayFromZero);
        var nMax = Max is { } max ? (int)Math.Round((max - min) / DisplayStep, MidpointRounding.AwayFromZero) : 0;
        ClicksLabel = nMax > 0 ? Loc.T("setups.clickOf", idx, nMax) : Loc.T("setups.clickN", idx);
    }

    /// <summary>
    /// The width is the value's share of Min to Max, clamped to 0 to 1 and scaled to 132. For
    /// example, Min 0, Max 10 and value 2.5 give 33. Missing or equal bounds give 0, which avoids a
    /// division by zero.
    /// </summary>
    private void RefreshRangeBar(double physical)
    {
        if (Min is not { } min || Max is not { } max || Math.Abs(max - min) < 1e-9)
        {
            RangeFillWidth = 0;
            return;
        }

        var ratio = (physical - min) / (max - min);
        RangeFillWidth = Math.Clamp(ratio, 0d, 1d) * 132d;
    }

    private bool CanNudge(int direction)
    {
        if (IsReadOnly)
        {
            return false;
        }

        // Named options can move as long as the next index stays inside the list.
        if (HasNamedOptions && DiscreteLabels is { Count: > 0 } labels)
        {
            var next = Math.Max(0, CurrentNamedIndex()) + direction;
            return next >= 0 && next < labels.Count;
        }

        if (!TryPhysical(out var current))
        {
            return false;
        }

        // Numeric nudging needs a bound on that side and the value more than 1e-6 away from it.
        // Without a bound in that direction, nudging that way is disabled.
        if (direction < 0)
        {
            return Min is { } min && current > min + 1e-6;
        }

        return direction > 0 && Max is { } max && current < max - 1e-6;
    }

    /// <summary>
    /// The anchor label is matched exactly, case included. Any other text goes to the number
    /// parser.
    /// </summary>
    private bool TryPhysical(out double physical)
    {
        if (AnchorValue is { } anchor && !string.IsNullOrEmpty(AnchorLabel) &&
            string.Equals(DisplayValue, AnchorLabel, StringComparison.Ordinal))
        {
            physical = anchor;
            return true;
        }

        return SetupDisplayFormat.TryParseNumber(DisplayValue, out physical);
    }

    /// <summary>
    /// Returns 0 when there are no labels. Otherwise it matches the trimmed text to a label,
    /// ignoring case. Failing that, a number rounded to a valid index is used, so "2" selects the
    /// third label. Anything else returns -1, which TryValidate reports as invalid.
    /// </summary>
    private int CurrentNamedIndex()
    {
        if (DiscreteLabels is not { Count: > 0 } labels)
        {
            return 0;
        }

        for (var i = 0; i < labels.Count; i++)
        {
            if (string.Equals(DisplayValue.Trim(), labels[i], StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        if (SetupDisplayFormat.TryParseNumber(DisplayValue, out var numeric))
        {
            var index = (int)Math.Round(numeric, MidpointRounding.AwayFromZero);
            if (index >= 0 && index < labels.Count)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Known corner codes become localized captions. Any other code is returned as it is.
    /// </summary>
    public static string CornerCaption(string corner) => corner switch
    {
        "F" => Loc.T("setups.cornerF"),
        "FL" => Loc.T("setups.cornerFL"),
        "FR" => Loc.T("setups.cornerFR"),
        "RL" => Loc.T("setups.cornerRL"),
        "RR" => Loc.T("setups.cornerRR"),
        _ => corner,
    };
}
