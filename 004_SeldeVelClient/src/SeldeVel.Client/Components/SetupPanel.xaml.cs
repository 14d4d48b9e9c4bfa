/*
 * Shows one setup snapshot in two layouts chosen by IsHubMode, with HubRoot visible in hub mode
 * and SessionRoot otherwise. LoadSetup writes the snapshot's values into text blocks and caches
 * it, so a language change can re-render the localized fallbacks. In hub mode the panel follows a
 * SetupLibraryViewModel data context. Changes to its selected version or setup reload that
 * version's snapshot, and changes to its FieldGroups keep a hub section tab selected. The hub
 * section tabs move with previous/next buttons found in their template, and each selection change
 * refreshes those buttons and scrolls the header.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SeldeVel.Shared.DTOs;
using SeldeVel.Client.Localization;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Components;

public partial class SetupPanel
{
    /// <summary>
    /// Defaults to false, so a new panel starts in session layout; each change re-runs ApplyMode.
    /// </summary>
    public static readonly DependencyProperty IsHubModeProperty =
        DependencyProperty.Register(
            nameof(IsHubMode),
            typeof(bool),
            typeof(SetupPanel),
            new PropertyMetadata(false, OnIsHubModeChanged));

    public bool IsHubMode
    {
        get => (bool)GetValue(IsHubModeProperty);
        set => SetValue(IsHubModeProperty, value);
    }

    /// <summary>
    /// Last value given to LoadSetup, null included, replayed when the language changes.
    /// </summary>
    private SetupSnapshot? _lastSetup;

    public SetupPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Both run after InitializeComponent so the named elements exist; LoadSetup(null) in
        // session mode starts on the empty state.
        ApplyMode();
        LoadSetup(null);

        // Reloads the cached snapshot so the custom-name fallback and the no-sections text appear
        // in the new language.
        Loc.Instance.LanguageChanged += (_, _) => LoadSetup(_lastSetup);
    }

    private static void OnIsHubModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SetupPanel panel)
            panel.ApplyMode();
    }

    private void ApplyMode()
    {
        // Returns while the named roots are not yet created; the constructor calls this again
        // after InitializeComponent.
        if (HubRoot == null || SessionRoot == null)
            return;
        HubRoot.Visibility = IsHubMode ? Visibility.Visible : Visibility.Collapsed;
        SessionRoot.Visibility = IsHubMode ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The collection handler attaches only to a SetupLibraryViewModel, while the property
        // handler attaches to any notifying context; both come off the old context so it no longer
        // drives this panel.
        if (e.OldValue is SetupLibraryViewModel oldVm)
            oldVm.FieldGroups.CollectionChanged -= OnHubGroupsChanged;
        if (e.NewValue is SetupLibraryViewModel newVm)
            newVm.FieldGroups.CollectionChanged += OnHubGroupsChanged;

        if (e.OldValue is INotifyPropertyChanged oldNotify)
            oldNotify.PropertyChanged -= OnHubVmPropertyChanged;
        if (e.NewValue is INotifyPropertyChanged newNotify)
            newNotify.PropertyChanged += OnHubVmPropertyChanged;

        // Loads the new view model's current selection at once rather than waiting for a property
        // change; a null SelectedVersion gives LoadSetup(null).
        if (IsHubMode && e.NewValue is SetupLibraryViewModel vm)
            LoadSetup(vm.SelectedVersion?.Snapshot);
    }

    private void OnHubGroupsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Queued at Background so the tab containers for the changed groups exist before tab 0 is
        // selected.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (HubSectionTabs.Items.Count > 0 && HubSectionTabs.SelectedIndex < 0)
                HubSectionTabs.SelectedIndex = 0;
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnHubVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsHubMode)
            return;

        // A change to either property reloads from the current SelectedVersion, and null gives
        // LoadSetup(null).
        if (sender is SetupLibraryViewModel vm &&
            (e.PropertyName == nameof(SetupLibraryViewModel.SelectedVersion) ||
             e.PropertyName == nameof(SetupLibraryViewModel.SelectedSetup)))
        {
            LoadSetup(vm.SelectedVersion?.Snapshot);
        }
    }

    public void LoadSetup(SetupSnapshot? setup)
    {
        // Stored before the guard, so a call made before the elements exist is still replayed on a
        // language change.
        _lastSetup = setup;
        if (EmptyState == null || ContentGrid == null)
            return;

        // Only session mode switches between the empty state and the content; in hub mode a null
        // snapshot returns below and leaves the displayed values as they were.
        if (!IsHubMode)
        {
            if (setup == null)
            {
                EmptyState.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyState.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
        }

        if (setup == null)
            return;

        TxtSetupName.Text = string.IsNullOrEmpty(setup.SetupName)
            ? Loc.T("setups.customName")
            : setup.SetupName;
        TxtRecordedAt.Text = setup.RecordedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

        // Missing values show "--"; brake bias gets one decimal and a percent sign, while the
        // differential values get a percent sign only.
        TxtFrontWing.Text = setup.FrontWing?.ToString() ?? "--";
        TxtRearWing.Text = setup.RearWing?.ToString() ?? "--";
        TxtBrakeBias.Text = setup.FrontBrakeBias.HasValue
            ? $"{setup.FrontBrakeBias.Value:F1}%"
            : "--";
        TxtBrakePower.Text = setup.BrakePower?.ToString() ?? "--";
        TxtDiffPower.Text = setup.DifferentialPower.HasValue
            ? $"{setup.DifferentialPower.Value}%"
            : "--";
        TxtDiffCoast.Text = setup.DifferentialCoast.HasValue
            ? $"{setup.DifferentialCoast.Value}%"
            : "--";

        // Array indexes 0 to 3 map to FL, FR, RL and RR; pressures use one decimal, camber and toe
        // two.
        SetCorner(TxtPressFL, setup.TyrePressuresCold, 0, "F1");
        SetCorner(TxtPressFR, setup.TyrePressuresCold, 1, "F1");
        SetCorner(TxtPressRL, setup.TyrePressuresCold, 2, "F1");
        SetCorner(TxtPressRR, setup.TyrePressuresCold, 3, "F1");

        SetCorner(TxtCamberFL, setup.CamberAngles, 0, "F2");
        SetCorner(TxtCamberFR, setup.CamberAngles, 1, "F2");
        SetCorner(TxtCamberRL, setup.CamberAngles, 2, "F2");
        SetCorner(TxtCamberRR, setup.CamberAngles, 3, "F2");

        SetCorner(TxtToeFL, setup.ToeAngles, 0, "F2");
        SetCorner(TxtToeFR, setup.ToeAngles, 1, "F2");
        SetCorner(TxtToeRL, setup.ToeAngles, 2, "F2");
        SetCorner(TxtToeRR, setup.ToeAngles, 3, "F2");

        // Rebuilds the sections as INI text: a [name] header, one key=value line per entry and a
        // blank line after each section; a section without entries still yields its header.
        var sb = new StringBuilder();
        foreach (var section in setup.Sections)
        {
            sb.AppendLine($"[{section.Key}]");
            foreach (var kv in section.Value)
                sb.AppendLine($"{kv.Key}={kv.Value}");
            sb.AppendLine();
        }

        // An empty StringBuilder means there were no sections, so the localized placeholder is
        // shown instead.
        TxtRawIniContent.Text = sb.Length > 0
            ? sb.ToString()
            : Loc.T("setups.noParsedSections");
    }

    private static void SetCorner(TextBlock target, float[]? values, int index, string format)
    {
        // A null or short array shows "--"; for example, a two-element array fills FL and FR and
        // leaves both rear corners as "--".
        if (values == null || values.Length <= index)
        {
            target.Text = "--";
            return;
        }

        target.Text = values[index].ToString(format);
    }

    private void HubSectionPrevTab_Click(object sender, RoutedEventArgs e) => MoveHubSectionTab(-1);
    private void HubSectionNextTab_Click(object sender, RoutedEventArgs e) => MoveHubSectionTab(1);

    private void HubSectionTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only selection changes from HubSectionTabs itself count, not those bubbling from
        // selectors inside the tab content.
        if (!ReferenceEquals(e.Source, HubSectionTabs))
            return;
        // Restores tab 0 after the selection is cleared; the resulting SelectionChanged pass then
        // scrolls the header and updates the buttons.
        if (HubSectionTabs.Items.Count > 0 && HubSectionTabs.SelectedIndex < 0)
            HubSectionTabs.SelectedIndex = 0;
        BringHubSelectedHeaderIntoView();
        UpdateHubSectionNavButtons();
    }

    private void MoveHubSectionTab(int delta)
    {
        if (HubSectionTabs == null || HubSectionTabs.Items.Count == 0)
            return;
        var index = HubSectionTabs.SelectedIndex;
        if (index < 0)
            index = 0;
        // Example: with 4 tabs at index 3, +1 clamps back to 3 and the selection is left
        // unchanged.
        var next = System.Math.Clamp(index + delta, 0, HubSectionTabs.Items.Count - 1);
        if (next != HubSectionTabs.SelectedIndex)
            HubSectionTabs.SelectedIndex = next;
    }

    private void UpdateHubSectionNavButtons()
    {
        if (HubSectionTabs == null)
            return;
        // The buttons are looked up in the template on every update rather than cached; a missing
        // part is skipped.
        var prev = FindDescendant<Button>(HubSectionTabs, "PART_PrevTab");
        var next = FindDescendant<Button>(HubSectionTabs, "PART_NextTab");
        var count = HubSectionTabs.Items.Count;
        var index = HubSectionTabs.SelectedIndex;
        var has = count > 1;
        if (prev != null)
        {
            prev.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            prev.IsEnabled = has && index > 0;
            // Opacity follows the IsEnabled value just set, so a disabled end button is dimmed to
            // 0.35.
            prev.Opacity = prev.IsEnabled ? 1 : 0.35;
        }
        if (next != null)
        {
            next.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            next.IsEnabled = has && index >= 0 && index < count - 1;
            next.Opacity = next.IsEnabled ? 1 : 0.35;
        }
    }

    private void BringHubSelectedHeaderIntoView()
    {
        if (HubSectionTabs == null || HubSectionTabs.SelectedIndex < 0)
            return;
        // The container is null until generated, and then nothing scrolls.
        if (HubSectionTabs.ItemContainerGenerator.ContainerFromIndex(HubSectionTabs.SelectedIndex)
            is FrameworkElement container)
        {
            container.BringIntoView();
        }
    }

    /// <summary>
    /// Depth-first search over visual children only; returns the first element matching both type
    /// and Name, or null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, string name) where T : FrameworkElement
    {
        if (root is T typed && typed.Name == name)
            return typed;

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            var found = FindDescendant<T>(child, name);
            if (found != null)
                return found;
        }

        return null;
    }
}
