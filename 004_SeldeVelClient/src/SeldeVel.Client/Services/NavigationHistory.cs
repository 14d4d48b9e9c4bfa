/*
 * Keeps back and forward history of app views, where each NavFrame pairs a view object with an
 * optional game catalog id. Record pushes the previous current frame onto the back list and clears
 * the forward list. GoBack and GoForward move the current frame between the two lists. Loading,
 * login and onboarding views are never recorded.
 */
namespace SeldeVel.Client.Services;

public readonly record struct NavFrame(
    object View,
    string? GameCatalogId)
{
    public bool IsAppView => View is not (
        ViewModels.LoadingViewModel
        or ViewModels.LoginViewModel
        or ViewModels.OnboardingViewModel
    );

    /// <summary>
    /// Views match by reference, not by value, and catalog ids match by ordinal comparison.
    /// </summary>
    public bool Equals(NavFrame other) =>
        ReferenceEquals(View, other.View)
        && string.Equals(GameCatalogId, other.GameCatalogId, StringComparison.Ordinal);

    public override int GetHashCode() => HashCode.Combine(View, GameCatalogId);
}

public sealed class NavigationHistory
{
    private readonly List<NavFrame> _back = new();
    private readonly List<NavFrame> _forward = new();
    private NavFrame? _current;
    private bool _suppress;

    public bool CanGoBack => _back.Count > 0;
    public bool CanGoForward => _forward.Count > 0;

    public void Reset()
    {
        _back.Clear();
        _forward.Clear();
        _current = null;
        _suppress = false;
    }

    public void BeginSuppress() => _suppress = true;

    public void EndSuppress() => _suppress = false;

    public void Record(NavFrame frame)
    {
        if (_suppress || !frame.IsAppView) return;
        // Recording the current frame again is ignored, so recording the frame just returned by
        // GoBack or GoForward leaves both lists intact.
        if (_current is { } c && c.Equals(frame)) return;

        if (_current is { IsAppView: true } prev)
            _back.Add(prev);

        _forward.Clear();
        _current = frame;
    }

    public NavFrame? GoBack()
    {
        if (_back.Count == 0) return null;

        _suppress = true;
        if (_current is { } cur) _forward.Add(cur);
        _current = _back[^1];
        _back.RemoveAt(_back.Count - 1);
        _suppress = false;
        return _current;
    }

    public NavFrame? GoForward()
    {
        if (_forward.Count == 0) return null;

        _suppress = true;
        if (_current is { } cur) _back.Add(cur);
        _current = _forward[^1];
        _forward.RemoveAt(_forward.Count - 1);
        _suppress = false;
        return _current;
    }
}
