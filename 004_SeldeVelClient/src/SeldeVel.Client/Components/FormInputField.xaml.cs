/*
 * A labeled text-entry user control that exposes its label, text, tooltip, placeholder and
 * read-only flag as dependency properties for XAML to bind. The constructor only loads the XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SeldeVel.Client.Components;

public partial class FormInputField : UserControl
{
    /// <summary>
    /// Label, ToolTipText and Placeholder all default to an empty string rather than null.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FormInputField), new PropertyMetadata(string.Empty));

    /// <summary>
    /// BindsTwoWayByDefault makes a plain binding such as Text="{Binding Name}" write edits back to
    /// the source without an explicit Mode=TwoWay; the other properties bind one-way unless a
    /// binding says otherwise.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(FormInputField), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ToolTipTextProperty =
        DependencyProperty.Register(nameof(ToolTipText), typeof(string), typeof(FormInputField), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(FormInputField), new PropertyMetadata(string.Empty));

    /// <summary>
    /// False by default, so the field accepts edits unless a caller sets this.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(FormInputField), new PropertyMetadata(false));

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string ToolTipText
    {
        get => (string)GetValue(ToolTipTextProperty);
        set => SetValue(ToolTipTextProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public FormInputField()
    {
        InitializeComponent();
    }
}
