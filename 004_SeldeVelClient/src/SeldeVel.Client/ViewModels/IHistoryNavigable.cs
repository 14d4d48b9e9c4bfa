namespace SeldeVel.Client.ViewModels;

/// <summary>A screen with its own back step (detail → list) that the shell asks before its own history.</summary>
public interface IHistoryNavigable
{
    bool CanNavigateBack { get; }

    bool TryNavigateBack();
}
