/*
 * A card-style user control that shows a title, a subtitle and a header brush, and hosts any
 * nested content, all through dependency properties that XAML can bind. The ContentProperty
 * attribute sends child elements written between the control's tags into InnerContent. The
 * constructor loads the XAML before it assigns the header brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SeldeVel.Client.Components;

[System.Windows.Markup.ContentProperty(nameof(InnerContent))]
public partial class CardContainer : UserControl
{
    /// <summary>
    /// Title and Subtitle default to an empty string, not null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(CardContainer), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(CardContainer), new PropertyMetadata(string.Empty));

    /// <summary>
    /// No default metadata, so this reads null until the constructor fills it.
    /// </summary>
    public static readonly DependencyProperty HeaderBrushProperty =
        DependencyProperty.Register(nameof(HeaderBrush), typeof(Brush), typeof(CardContainer));

    public static readonly DependencyProperty InnerContentProperty =
        DependencyProperty.Register(nameof(InnerContent), typeof(object), typeof(CardContainer));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public Brush HeaderBrush
    {
        get => (Brush)GetValue(HeaderBrushProperty);
        set => SetValue(HeaderBrushProperty, value);
    }

    public object InnerContent
    {
        get => GetValue(InnerContentProperty);
        set => SetValue(InnerContentProperty, value);
    }

    public CardContainer()
    {
        InitializeComponent();
        // SetCurrentValue leaves the value source alone, so a later HeaderBrush set or bound in
        // XAML still wins. FindResource throws if the key cannot be resolved.
        SetCurrentValue(HeaderBrushProperty, FindResource("CelesteArgentinaBrush"));
    }
}
