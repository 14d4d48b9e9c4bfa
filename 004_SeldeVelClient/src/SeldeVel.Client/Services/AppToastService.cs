using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldeVel.Client.Services;

/// <summary>
/// The shell's one toast: routine notices land here and the StatusBanner bound to it shows them.
/// Pulse re-shows a message equal to the one already up.
/// </summary>
public sealed partial class AppToastService : ObservableObject
{
    public static AppToastService Current { get; } = new();

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private AppToastKind _kind = AppToastKind.Info;

    [ObservableProperty]
    private int _pulse;

    public void Success(string message) => Show(AppToastKind.Success, message);

    public void Info(string message) => Show(AppToastKind.Info, message);

    public void Error(string message, string? title = null) =>
        Show(AppToastKind.Error, string.IsNullOrWhiteSpace(title) ? message : $"{title}: {message}");

    public void Error(string message, Exception exception) =>
        Show(AppToastKind.Error, string.IsNullOrWhiteSpace(exception.Message) ? message : $"{message} ({exception.Message})");

    private void Show(AppToastKind kind, string message)
    {
        Kind = kind;
        Message = message;
        Pulse++;
    }
}
