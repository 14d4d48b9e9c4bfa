/*
 * Hosts a tab control named SectionsTabs, keeps one tab selected and drives optional previous/next
 * buttons and a header scroll viewer taken from that tab control's template. When FieldGroups is
 * replaced, the control listens for collection changes on the new value if it raises them.
 * Selection, hooking and button updates are then queued at Background dispatcher priority, so they
 * run after the tab containers and template have been built. Clicks on the buttons and wheel turns
 * over the header all go through MoveTab. The resulting selection change scrolls the header and
 * refreshes the button states.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Collections.Specialized;
using System.Collections.Generic;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Components;

public partial class SetupFieldsViewer : UserControl
{
    /// <summary>
    /// Defaults to null; every change goes through OnFieldGroupsChanged, which moves the collection
    /// subscription to the new value.
    /// </summary>
    public static readonly DependencyProperty FieldGroupsProperty =
        DependencyProperty.Register(nameof(FieldGroups), typeof(IEnumerable), typeof(SetupFieldsViewer),
            new PropertyMetadata(null, OnFieldGroupsChanged));

    public IEnumerable FieldGroups
    {
        get => (IEnumerable)GetValue(FieldGroupsProperty);
        set => SetValue(FieldGroupsProperty, value);
    }

    /// <summary>
    /// The collection this control is subscribed to, kept so the handler can be removed when
    /// FieldGroups is replaced and the old collection stops calling in.
    /// </summary>
    private INotifyCollectionChanged? _groupsNotify;
    /// <summary>
    /// Template parts found by HookHeaderControls; each stays null when the template lacks that
    /// part, and every use checks for it.
    /// </summary>
    private ScrollViewer? _headerScroll;
    private ButtonBase? _prevTab;
    private ButtonBase? _nextTab;

    public SetupFieldsViewer()
    {
        InitializeComponent();
        Loaded += (_, _) => { HookHeaderControls(); EnsureFirstTabSelected(); UpdateNavButtons(); };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                EnsureFirstTabSelected();
                // Queued rather than run at once, because when the control becomes visible the
                // template's visual tree may not be built yet, so FindDescendant would find
                // nothing.
                Dispatcher.BeginInvoke(new Action(() => { HookHeaderControls(); UpdateNavButtons(); }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        };
        SizeChanged += (_, _) => UpdateNavButtons();
    }

    private static void OnFieldGroupsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (SetupFieldsViewer)d;
        // Detaching first means a null or non-notifying new value still leaves no handler on the
        // previous collection.
        viewer.DetachGroupsNotify();
        if (e.NewValue is INotifyCollectionChanged notify)
        {
            viewer._groupsNotify = notify;
            notify.CollectionChanged += viewer.OnGroupsCollectionChanged;
        }

        viewer.Dispatcher.BeginInvoke(new Action(() =>
        {
            viewer.EnsureFirstTabSelected();
            viewer.HookHeaderControls();
            viewer.UpdateNavButtons();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void DetachGroupsNotify()
    {
        if (_groupsNotify == null)
            return;
        _groupsNotify.CollectionChanged -= OnGroupsCollectionChanged;
        _groupsNotify = null;
    }

    private void OnGroupsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Example: adding the first group to an empty list makes the count 1, so tab 0 is selected
        // and both buttons collapse.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            EnsureFirstTabSelected();
            UpdateNavButtons();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SectionsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tab content; only the tab
        // control's own changes are handled.
        if (!ReferenceEquals(e.Source, SectionsTabs))
            return;

        // Index -1 follows removal of the selected item; selecting tab 0 raises SelectionChanged
        // again, and that pass scrolls the header and updates the buttons.
        if (SectionsTabs.SelectedIndex < 0)
        {
            EnsureFirstTabSelected();
            return;
        }

        BringSelectedHeaderIntoView();
        UpdateNavButtons();
    }

    private void EnsureFirstTabSelected()
    {
        if (SectionsTabs.Items.Count == 0)
            return;
        if (SectionsTabs.SelectedIndex < 0)
            SectionsTabs.SelectedIndex = 0;
    }

    private void HookHeaderControls()
    {
        // Handlers come off the old parts before the new lookup, so the repeated calls from
        // Loaded, visibility and FieldGroups changes never double-subscribe, which would move two
        // tabs per click.
        if (_prevTab != null) _prevTab.Click -= PrevTab_Click;
        if (_nextTab != null) _nextTab.Click -= NextTab_Click;
        if (_headerScroll != null) _headerScroll.PreviewMouseWheel -= HeaderScroll_PreviewMouseWheel;

        _headerScroll = FindDescendant<ScrollViewer>(SectionsTabs, "PART_HeaderScroll");
        _prevTab = FindDescendant<ButtonBase>(SectionsTabs, "PART_PrevTab");
        _nextTab = FindDescendant<ButtonBase>(SectionsTabs, "PART_NextTab");

        if (_prevTab != null) _prevTab.Click += PrevTab_Click;
        if (_nextTab != null) _nextTab.Click += NextTab_Click;
        if (_headerScroll != null) _headerScroll.PreviewMouseWheel += HeaderScroll_PreviewMouseWheel;

        UpdateNavButtons();
    }

    private void PrevTab_Click(object sender, RoutedEventArgs e) => MoveTab(-1);
    private void NextTab_Click(object sender, RoutedEventArgs e) => MoveTab(1);

    private void MoveTab(int delta)
    {
        int count = SectionsTabs.Items.Count;
        if (count == 0) return;
        var index = SectionsTabs.SelectedIndex;
        if (index < 0) index = 0;
        // Example: with 5 tabs at index 4, +1 clamps to 4 and nothing changes; with no selection,
        // index counts as 0, so -1 selects tab 0.
        var next = Math.Clamp(index + delta, 0, count - 1);
        if (next == SectionsTabs.SelectedIndex) return;
        SectionsTabs.SelectedIndex = next;
    }

    private void HeaderScroll_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // A positive delta (wheel up) moves one tab back and a negative one moves forward, one tab
        // per event whatever its size; Handled stops the header from scrolling itself.
        if (e.Delta == 0) return;
        MoveTab(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    private void UpdateNavButtons()
    {
        int count = SectionsTabs.Items.Count;
        int index = SectionsTabs.SelectedIndex;
        // With 0 or 1 tab both buttons collapse; otherwise they show, and each end is disabled and
        // dimmed. Example: 3 tabs at index 0 disables Prev only, and index -1 disables both.
        bool has = count > 1;
        bool canPrev = has && index > 0;
        bool canNext = has && index >= 0 && index < count - 1;

        if (_prevTab != null)
        {
            _prevTab.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            _prevTab.IsEnabled = canPrev;
            _prevTab.Opacity = canPrev ? 1 : 0.35;
        }
        if (_nextTab != null)
        {
            _nextTab.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            _nextTab.IsEnabled = canNext;
            _nextTab.Opacity = canNext ? 1 : 0.35;
        }
    }

    private void BringSelectedHeaderIntoView()
    {
        // ContainerFromIndex returns nothing until the header's container is generated, so this is
        // then a no-op.
        if (_headerScroll == null || SectionsTabs.SelectedIndex < 0) return;
        if (SectionsTabs.ItemContainerGenerator.ContainerFromIndex(SectionsTabs.SelectedIndex)
            is not FrameworkElement container) return;
        container.BringIntoView();
    }

    /// <summary>
    /// Depth-first search over visual children only, returning the first element matching both type
    /// and Name, or null; a template that is not applied yet yields null.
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
