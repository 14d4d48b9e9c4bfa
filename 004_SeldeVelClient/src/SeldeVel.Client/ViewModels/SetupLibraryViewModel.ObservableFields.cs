/*
 * Declares the bindable state of the setup library view model as private fields. For each
 * [ObservableProperty] field, the CommunityToolkit source generator makes a public PascalCase
 * property, so compareLeft becomes CompareLeft, and that property raises PropertyChanged when its
 * value changes. The view and the rest of the partial class should read and write those generated
 * properties rather than these fields, or no change notification fires.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.ViewModels;

public partial class SetupLibraryViewModel : ObservableObject, IHistoryNavigable
{
    /// <summary>
    /// The nullable fields start as null until assigned. The generated setter compares the new
    /// value with the current one and raises change notifications only when they differ.
    /// </summary>
    [ObservableProperty] private SetupVersionDto? compareLeft;
    [ObservableProperty] private SetupVersionDto? compareRight;
    [ObservableProperty] private NativeSetupFileInfo? selectedNativeFile;
    [ObservableProperty] private string carId;
    [ObservableProperty] private string trackId;
    [ObservableProperty] private string detectedCarDisplay;
    [ObservableProperty] private string detectedTrackDisplay;
    [ObservableProperty] private string detectedNativePath;
    /// <summary>
    /// Bool fields start false until assigned.
    /// </summary>
    [ObservableProperty] private bool hasPickedNativeFile;
    [ObservableProperty] private string searchText;
    [ObservableProperty] private string importName;
    [ObservableProperty] private string importNote;
    [ObservableProperty] private bool importNameInvalid;
    [ObservableProperty] private string versionNote;
    [ObservableProperty] private string contextWarning;
    [ObservableProperty] private string rootPathDisplay;
    [ObservableProperty] private string activeTab;
    [ObservableProperty] private string hubSurface;
    [ObservableProperty] private SetupVersionDto? selectedHistoryVersion;
    [ObservableProperty] private string compareHint;
    [ObservableProperty] private bool limitsAvailable;
    [ObservableProperty] private bool connectorAvailable;
    [ObservableProperty] private bool isChoosingImportSource;
    [ObservableProperty] private SimulatorCatalogEntry? importSimulator;
    [ObservableProperty] private string tagsText;
    [ObservableProperty] private string renameDraft;
    [ObservableProperty] private string? gameContextCatalogId;
    [ObservableProperty] private string setupSection;
    [ObservableProperty] private bool isSocialBusy;
    [ObservableProperty] private string socialStatus;
    [ObservableProperty] private bool isShareSetupOpen;
    [ObservableProperty] private bool shareFriendsAudience;
    [ObservableProperty] private SetupSummaryDto? shareSetupDraft;
    [ObservableProperty] private SocialSetupListItem? selectedSocialSetup;
}
