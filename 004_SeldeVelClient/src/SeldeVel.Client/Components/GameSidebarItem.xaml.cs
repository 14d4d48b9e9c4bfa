using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Components;

/// <summary>
/// A single row in the game sidebar — a logo button (instant-play shortcut)
/// followed by the title's name and a compact column of game-options actions
/// which show only while the cursor is over the row. The logo slot has a
/// fixed width; below a width threshold the action column collapses.
///
/// Rows for titles that are not installed are dimmed and take no clicks.
/// </summary>
public partial class GameSidebarItem : UserControl
{
    public static readonly DependencyProperty ShowDetailsProperty =
        DependencyProperty.Register(
            nameof(ShowDetails),
            typeof(bool),
            typeof(GameSidebarItem),
            new PropertyMetadata(false, OnShowDetailsChanged));

    public static readonly DependencyProperty PlayCommandProperty =
        DependencyProperty.Register(
            nameof(PlayCommand),
            typeof(ICommand),
            typeof(GameSidebarItem));

    public static readonly DependencyProperty OpenCommandProperty =
        DependencyProperty.Register(
            nameof(OpenCommand),
            typeof(ICommand),
            typeof(GameSidebarItem));

    public static readonly DependencyProperty SessionsCommandProperty =
        DependencyProperty.Register(
            nameof(SessionsCommand),
            typeof(ICommand),
            typeof(GameSidebarItem));

    public static readonly DependencyProperty SetupsCommandProperty =
        DependencyProperty.Register(
            nameof(SetupsCommand),
            typeof(ICommand),
            typeof(GameSidebarItem));

    public static readonly DependencyProperty ConfigCommandProperty =
        DependencyProperty.Register(
            nameof(ConfigCommand),
            typeof(ICommand),
            typeof(GameSidebarItem));

    /// <summary>
    /// At or above this width the name becomes clickable and the action column is laid out. Below
    /// it the column has zero width.
    /// </summary>
    private const double DetailsWidthThreshold = 160;

    private bool _logoHovered;

    public GameSidebarItem()
    {
        InitializeComponent();

        // Appearance depends on the bound item and on ActualWidth. So it is reapplied once the
        // control is loaded, and again whenever the item changes.
        Loaded += (_, _) =>
        {
            ApplyDisabledLook();
            ApplyChrome();
        };

        DataContextChanged += (_, _) =>
        {
            ApplyDisabledLook();
            ApplyChrome();
        };
    }

    /// <summary>
    /// When true, the logo button's tooltip is turned off.
    /// </summary>
    public bool ShowDetails
    {
        get => (bool)GetValue(ShowDetailsProperty);
        set => SetValue(ShowDetailsProperty, value);
    }

    public ICommand? PlayCommand
    {
        get => (ICommand?)GetValue(PlayCommandProperty);
        set => SetValue(PlayCommandProperty, value);
    }

    public ICommand? OpenCommand
    {
        get => (ICommand?)GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    public ICommand? SessionsCommand
    {
        get => (ICommand?)GetValue(SessionsCommandProperty);
        set => SetValue(SessionsCommandProperty, value);
    }

    public ICommand? SetupsCommand
    {
        get => (ICommand?)GetValue(SetupsCommandProperty);
        set => SetValue(SetupsCommandProperty, value);
    }

    public ICommand? ConfigCommand
    {
        get => (ICommand?)GetValue(ConfigCommandProperty);
        set => SetValue(ConfigCommandProperty, value);
    }

    private static void OnShowDetailsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is GameSidebarItem item) item.ApplyChrome();
    }

    private GameTitleItemViewModel? Item => DataContext as GameTitleItemViewModel;

    /// <summary>
    /// True when the row is wide enough to show the full name and the
    /// game-options action column.
    /// </summary>
    private bool HasRoomForDetails => ActualWidth >= DetailsWidthThreshold;

    /// <summary>
    /// Width range over which the full name fades in.
    /// </summary>
    private const double NameFadeStart = 80.0;
    private const double NameFadeEnd = 180.0;

    /// <summary>
    /// The name fades in proportionally to the available width, from
    /// <see cref="NameFadeStart"/> (fully hidden) up to
    /// <see cref="NameFadeEnd"/> (fully shown).
    /// </summary>
    private double NameOpacity =>
        Math.Clamp((ActualWidth - NameFadeStart) / (NameFadeEnd - NameFadeStart), 0, 1);

    /// <summary>
    /// Dims the row and turns off its hit testing when the title is not
    /// installed, and recolours the placeholder to match.
    /// </summary>
    private void ApplyDisabledLook()
    {
        // A null Item, or a DataContext of another type, counts as not installed.
        var installed = Item?.IsInstalled == true;

        // With hit testing off, the whole row ignores the pointer, including the logo and the
        // action buttons.
        IsHitTestVisible = installed;
        Opacity = installed ? 1.0 : 0.55;

        // If Placeholder is absent, hit testing and opacity are still applied and only the
        // recolouring is skipped.
        if (Placeholder is null) return;

        Placeholder.Background =
            installed
                ? (Brush)FindResource("DeepSteelBrush")
                : (Brush)FindResource("SlateCarbonBrush");

        if (Placeholder.Child is TextBlock tb)
        {
            tb.Foreground =
                installed
                    ? (Brush)FindResource("CelesteArgentinaBrush")
                    : (Brush)FindResource("SubtleCharcoalBrush");
        }
    }

    /// <summary>
    /// Reflects size and hover state.
    ///
    /// The logo keeps a fixed 40px slot. The name's opacity follows the
    /// available width. At or above <see cref="DetailsWidthThreshold"/> the
    /// name is clickable and the action column is laid out; below it the
    /// column collapses. The actions and the hover background show only
    /// while the cursor is over an installed, wide-enough row. The logo
    /// button's tooltip is on unless <see cref="ShowDetails"/> is set.
    /// </summary>
    private void ApplyChrome()
    {
        // Until these named parts exist, nothing is changed.
        if (RestButton is null || ActionsPanel is null ||
            ActionsCol is null || LogoCol is null) return;

        var installed = Item?.IsInstalled == true;
        var wideEnough = HasRoomForDetails;

        // Fixed logo slot.
        LogoCol.Width = new GridLength(40);

        RestButton.Opacity = NameOpacity;
        RestButton.IsHitTestVisible = installed && wideEnough;

        // A zero width removes the action column from the layout entirely.
        ActionsCol.Width = new GridLength(wideEnough ? 90 : 0);
        // Opacity and hit testing must agree so that invisible action buttons never take clicks.
        ActionsPanel.Opacity = wideEnough && installed && IsMouseOver ? 1 : 0;
        ActionsPanel.IsHitTestVisible =
            wideEnough && installed && IsMouseOver;

        HoverBg.Background =
            installed && wideEnough && IsMouseOver
                ? (Brush)FindResource("SlateCarbonHoverBrush")
                : Brushes.Transparent;

        HoverBg.BorderBrush =
            installed && wideEnough && IsMouseOver
                ? (Brush)FindResource("CelesteArgentinaBorderMutedBrush")
                : Brushes.Transparent;

        ToolTipService.SetIsEnabled(LogoButton, !ShowDetails);
        // The flag is reread from the logo's live mouse state. This keeps the overlay correct
        // after a data or size change, not only after the logo's enter and leave events.
        if (LogoButton is not null) _logoHovered = LogoButton.IsMouseOver;
        UpdatePlayOverlay();
    }

    /// <summary>
    /// Shows the play overlay while the cursor is over the logo button of an
    /// installed title.
    /// </summary>
    private void UpdatePlayOverlay()
    {
        if (PlayOverlay is null) return;
        PlayOverlay.Visibility = (Item?.IsInstalled == true && _logoHovered)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    // --- Row hover ----------------------------------------------------

    private void OnRowMouseEnter(object sender, MouseEventArgs e)
    {
        ApplyChrome();
    }

    private void OnRowMouseLeave(object sender, MouseEventArgs e)
    {
        // The logo flag is cleared before the overlay and chrome refresh, so the play overlay
        // hides together with the row's hover look.
        _logoHovered = false;
        UpdatePlayOverlay();
        ApplyChrome();
    }

    private void OnRowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyChrome();
    }

    // --- Logo-button hover ----------------------------------------------

    private void OnLogoMouseEnter(object sender, MouseEventArgs e)
    {
        _logoHovered = true;
        UpdatePlayOverlay();
    }

    private void OnLogoMouseLeave(object sender, MouseEventArgs e)
    {
        _logoHovered = false;
        UpdatePlayOverlay();
    }

    // --- Clicks ---------------------------------------------------------

    private void OnLogoClick(object sender, RoutedEventArgs e)
    {
        // Turning off hit testing blocks only pointer input. A Click raised another way, such as
        // from the keyboard, still lands here, so installed is checked again.
        if (Item?.IsInstalled != true) return;
        PlayCommand?.Execute(Item);
    }

    private void OnRestClick(object sender, RoutedEventArgs e)
    {
        if (Item?.IsInstalled != true) return;
        OpenCommand?.Execute(Item);
    }

    private void OnSessionsClick(object sender, RoutedEventArgs e)
    {
        // There is no installed check here. These buttons take the pointer only while ActionsPanel
        // is hit-testable, and that requires an installed row. Item may be null when passed to
        // Execute.
        SessionsCommand?.Execute(Item);
    }

    private void OnSetupsClick(object sender, RoutedEventArgs e)
    {
        SetupsCommand?.Execute(Item);
    }

    private void OnConfigClick(object sender, RoutedEventArgs e)
    {
        ConfigCommand?.Execute(Item);
    }
}
