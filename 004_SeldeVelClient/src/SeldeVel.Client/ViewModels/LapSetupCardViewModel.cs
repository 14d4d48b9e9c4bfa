/*
 * Wraps a lap-setup presentation for a card view. Each option view becomes an item with a
 * localized label and detail. The selected item decides whether save and apply are enabled and
 * which block reason is shown. Save and apply hand the selected view to callbacks given at
 * construction; a missing callback keeps its command disabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Shared.Challenges;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SeldeVel.Client.ViewModels;

public sealed class LapSetupOptionItem
{
    public LapSetupOptionItem(LapSetupOptionView view)
    {
        View = view;
    }

    public LapSetupOptionView View { get; }

    /// <summary>
    /// Initial and Final stages get fixed labels. Any other stage formats the change text with the
    /// moment's ordinal, so ordinal 2 fills the "lapSetup.stageChange" text with 2.
    /// </summary>
    public string Label => View.Moment.Stage switch
    {
        LapSetupStage.Initial => SeldeVel.Client.Localization.Loc.T("lapSetup.stageInitial"),
        LapSetupStage.Final => SeldeVel.Client.Localization.Loc.T("lapSetup.stageFinal"),
        _ => SeldeVel.Client.Localization.Loc.T("lapSetup.stageChange", View.Moment.Ordinal),
    };

    /// <summary>
    /// Empty when the moment has a payload; otherwise shows the not-recorded note.
    /// </summary>
    public string Detail => View.Moment.HasPayload ? string.Empty : SeldeVel.Client.Localization.Loc.T("lapSetup.notRecorded");
}

public partial class LapSetupCardViewModel : ObservableObject
{
    private readonly Func<LapSetupOptionView, Task>? _save;
    private readonly Func<LapSetupOptionView, Task>? _apply;

    /// <summary>
    /// The generated SelectedOption setter raises notices for the four derived members and
    /// re-checks both commands' CanExecute, so the buttons follow the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveToLibrary), nameof(CanApply), nameof(SaveBlockText), nameof(ApplyBlockText))]
    [NotifyCanExecuteChangedFor(nameof(SaveToLibraryCommand), nameof(ApplyCommand))]
    private LapSetupOptionItem? _selectedOption;

    public LapSetupCardViewModel(
        LapSetupPresentation presentation,
        Func<LapSetupOptionView, Task>? save = null,
        Func<LapSetupOptionView, Task>? apply = null)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        Presentation = presentation;
        _save = save;
        _apply = apply;

        foreach (var option in presentation.Options)
            Options.Add(new LapSetupOptionItem(option));

        // First throws when no item wraps the very instance held in Default, so Default must be
        // one of presentation.Options or null.
        SelectedOption = presentation.Default is null
            ? null
            : Options.First(item => ReferenceEquals(item.View, presentation.Default));
    }

    public LapSetupPresentation Presentation { get; }
    public ObservableCollection<LapSetupOptionItem> Options { get; } = [];
    public bool HasInitial => Presentation.HasInitial;
    public string InitialMissingText => SeldeVel.Client.Localization.Loc.T("lapSetup.noInitial");
    /// <summary>
    /// Complete coverage shows the full-history text only when HistoryComplete is also true.
    /// Complete with incomplete history, like every value other than Conflict, falls to the partial
    /// text.
    /// </summary>
    public string CoverageText => Presentation.Coverage switch
    {
        LapSetupCoverage.Complete when Presentation.HistoryComplete =>
            SeldeVel.Client.Localization.Loc.T("lapSetup.historyComplete", Presentation.HistoryCount),
        LapSetupCoverage.Conflict => SeldeVel.Client.Localization.Loc.T("lapSetup.coverageConflict"),
        _ => SeldeVel.Client.Localization.Loc.T("lapSetup.historyPartial", Presentation.HistoryCount),
    };
    public string ApplyNote => SeldeVel.Client.Localization.Loc.T("lapSetup.applyNote");
    public bool CanSaveToLibrary => SelectedOption?.View.CanSaveToLibrary == true;
    public bool CanApply => SelectedOption?.View.CanApply == true;
    public string SaveBlockText => BlockText(SelectedOption?.View.SaveBlock);
    public string ApplyBlockText => BlockText(SelectedOption?.View.ApplyBlock);

    [RelayCommand(CanExecute = nameof(CanRunSave))]
    private Task SaveToLibraryAsync()
    {
        // The null-forgiving operators rely on CanRunSave, which requires a callback and a
        // selected option whose view allows saving.
        return _save!(SelectedOption!.View);
    }

    [RelayCommand(CanExecute = nameof(CanRunApply))]
    private Task ApplyAsync()
    {
        return _apply!(SelectedOption!.View);
    }

    private bool CanRunSave()
    {
        return _save is not null && CanSaveToLibrary;
    }

    private bool CanRunApply()
    {
        return _apply is not null && CanApply;
    }

    /// <summary>
    /// A null block, from no selection or no blocking reason, and any unlisted value both yield an
    /// empty string.
    /// </summary>
    private static string BlockText(LapSetupBlock? block)
    {
        return block switch
        {
            null => string.Empty,
            LapSetupBlock.NoPayload => SeldeVel.Client.Localization.Loc.T("lapSetup.blockNoPayload"),
            LapSetupBlock.ConnectorUnavailable => SeldeVel.Client.Localization.Loc.T("lapSetup.blockConnector"),
            LapSetupBlock.ReproductionNotValid => SeldeVel.Client.Localization.Loc.T("lapSetup.blockReproduction"),
            LapSetupBlock.NotAFullSetup => SeldeVel.Client.Localization.Loc.T("lapSetup.blockChange"),
            LapSetupBlock.CoverageConflict => SeldeVel.Client.Localization.Loc.T("lapSetup.blockConflict"),
            _ => string.Empty,
        };
    }
}
