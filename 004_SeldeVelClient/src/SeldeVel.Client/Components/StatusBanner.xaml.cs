/*
 * Shows a message as a toast popup that hides itself after a delay, with colors and a glyph chosen
 * by the toast kind. A non-empty Message opens the popup and starts a timer. The timer runs 6
 * seconds for errors and 4 seconds otherwise. When it fires, or when the close button is clicked,
 * Message is reset to empty. Changing Pulse shows the current message again. If a BackgroundBrush
 * was already set when the control first loads, the caller's brushes are kept and only the glyph
 * follows Kind; otherwise brushes come from resources. The popup sits near the bottom-right of its
 * target and is nudged whenever the host window moves or resizes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using SeldeVel.Client.Services;

namespace SeldeVel.Client.Components;

public partial class StatusBanner : UserControl
{
    /// <summary>
    /// Binds two-way by default, so when the control clears the message itself, the empty string
    /// flows back to the bound source.
    /// </summary>
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(StatusBanner),
        new FrameworkPropertyMetadata(string.Empty,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnMessageChanged));

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(AppToastKind), typeof(StatusBanner),
        new PropertyMetadata(AppToastKind.Info, OnKindChanged));

    /// <summary>
    /// Setting Message to the value it already has raises no change, so bumping Pulse lets the same
    /// message be shown again.
    /// </summary>
    public static readonly DependencyProperty PulseProperty = DependencyProperty.Register(
        nameof(Pulse), typeof(int), typeof(StatusBanner),
        new PropertyMetadata(0, OnPulseChanged));

    public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register(
        nameof(BackgroundBrush), typeof(Brush), typeof(StatusBanner));
    public static readonly DependencyProperty BorderBrushColorProperty = DependencyProperty.Register(
        nameof(BorderBrushColor), typeof(Brush), typeof(StatusBanner));
    public static readonly DependencyProperty TextBrushProperty = DependencyProperty.Register(
        nameof(TextBrush), typeof(Brush), typeof(StatusBanner));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public AppToastKind Kind
    {
        get => (AppToastKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public int Pulse
    {
        get => (int)GetValue(PulseProperty);
        set => SetValue(PulseProperty, value);
    }

    public Brush BackgroundBrush
    {
        get => (Brush)GetValue(BackgroundBrushProperty);
        set => SetValue(BackgroundBrushProperty, value);
    }

    public Brush BorderBrushColor
    {
        get => (Brush)GetValue(BorderBrushColorProperty);
        set => SetValue(BorderBrushColorProperty, value);
    }

    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    private Window? _parentWindow;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Decided once, on the first Loaded: true when a BackgroundBrush was supplied before the
    /// control loaded.
    /// </summary>
    private bool _brushesFromCaller;
    /// <summary>
    /// Stops later Loaded events from deciding again; by then ApplyKindVisuals has set
    /// BackgroundBrush itself, so every brush would look caller-supplied.
    /// </summary>
    private bool _brushSourceKnown;

    public StatusBanner()
    {
        InitializeComponent();
        ToastPopup.CustomPopupPlacementCallback = PlaceToast;

        Loaded += (_, _) =>
        {
            if (!_brushSourceKnown)
            {
                _brushesFromCaller = BackgroundBrush != null;
                _brushSourceKnown = true;
            }
            ApplyKindVisuals();
        };
    }

    /// <summary>
    /// Offsets are measured from the target's top-left corner. For a 200x50 popup on an 800x600
    /// target, the popup lands at (570, 480).
    /// </summary>
    private CustomPopupPlacement[] PlaceToast(Size popupSize, Size targetSize, Point offset)
    {
        var x = targetSize.Width - popupSize.Width - 30;
        var y = targetSize.Height - popupSize.Height - 70;
        return [new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.None)];
    }

    /// <summary>
    /// Drops the old window's handlers before subscribing to the new window, so a control moved
    /// between windows is never hooked to both.
    /// </summary>
    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        if (_parentWindow != null)
        {
            _parentWindow.LocationChanged -= OnWindowLocationOrSizeChanged;
            _parentWindow.SizeChanged -= OnWindowLocationOrSizeChanged;
        }
        _parentWindow = Window.GetWindow(this);
        if (_parentWindow != null)
        {
            _parentWindow.LocationChanged += OnWindowLocationOrSizeChanged;
            _parentWindow.SizeChanged += OnWindowLocationOrSizeChanged;
        }
    }

    private void OnWindowLocationOrSizeChanged(object? sender, EventArgs e)
    {
        // A popup does not follow its window on its own; changing the offset and putting it back
        // makes it recompute its position.
        if (ToastPopup.IsOpen)
        {
            var hOffset = ToastPopup.HorizontalOffset;
            ToastPopup.HorizontalOffset = hOffset + 0.01;
            ToastPopup.HorizontalOffset = hOffset;
        }
    }

    private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusBanner b)
            b.HandleMessageChanged(e.NewValue as string);
    }

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusBanner b)
            b.ApplyKindVisuals();
    }

    private static void OnPulseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // An empty message has nothing to show, so a pulse is ignored.
        if (d is not StatusBanner b || string.IsNullOrEmpty(b.Message)) return;
        b.ShowToast();
    }

    private void HandleMessageChanged(string? newMessage)
    {
        // Both null and empty hide the toast and cancel any pending timer.
        if (string.IsNullOrEmpty(newMessage))
        {
            ToastPopup.IsOpen = false;
            StopTimer();
            return;
        }
        ShowToast();
    }

    private void ShowToast()
    {
        ApplyKindVisuals();
        ToastPopup.IsOpen = true;
        ResetAndStartTimer();
    }

    private void ApplyKindVisuals()
    {
        // Before load, resources and template parts are skipped; the Loaded handler runs this
        // again afterwards.
        if (!IsLoaded) return;

        // Caller brushes are left alone; the glyph only switches between the error glyph and the
        // other one.
        if (_brushesFromCaller)
        {
            KindGlyph.Text = Kind == AppToastKind.Error ? "\uEA39" : "\uE946";
            return;
        }

        switch (Kind)
        {
            case AppToastKind.Success:
                BackgroundBrush = (Brush)FindResource("SuccessBackgroundBrush");
                BorderBrushColor = (Brush)FindResource("SuccessGreenBrush");
                TextBrush = (Brush)FindResource("SuccessGreenBrush");
                KindGlyph.Text = "\uE73E";
                break;
            case AppToastKind.Error:
                BackgroundBrush = (Brush)FindResource("ErrorBackgroundBrush");
                BorderBrushColor = (Brush)FindResource("DangerRedBrush");
                TextBrush = (Brush)FindResource("DangerRedBrush");
                KindGlyph.Text = "\uEA39";
                break;
            default:
                BackgroundBrush = (Brush)FindResource("SlateCarbonBrush");
                BorderBrushColor = (Brush)FindResource("CelesteArgentinaBrush");
                TextBrush = (Brush)FindResource("CelesteArgentinaBrush");
                KindGlyph.Text = "\uE946";
                break;
        }
    }

    private void ResetAndStartTimer()
    {
        // Replacing the running timer means a new or pulsed message always gets a full display
        // period.
        StopTimer();
        var seconds = Kind == AppToastKind.Error ? 6 : 4;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _timer.Tick += (_, _) =>
        {
            StopTimer();
            ToastPopup.IsOpen = false;
            // SetCurrentValue keeps any binding in place, unlike SetValue. The change callback
            // then sees the empty value, and its repeated close and stop do nothing more.
            SetCurrentValue(MessageProperty, string.Empty);
        };
        _timer.Start();
    }

    private void StopTimer()
    {
        // Calling this more than once is harmless, because the field is cleared after stopping.
        if (_timer == null) return;
        _timer.Stop();
        _timer = null;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Follows the same closing steps as the timer tick, so a manual close also empties the
        // bound message.
        ToastPopup.IsOpen = false;
        StopTimer();
        SetCurrentValue(MessageProperty, string.Empty);
    }
}
