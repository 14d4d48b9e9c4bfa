/*
 * Dialog kind, button layout and result values; the result enum adds None beside Ok, Yes and No.
 */
namespace SeldeVel.Client.Dialogs;

public enum ConfirmDialogKind
{
    Information,
    Question,
    Warning,
    Error,
    Success
}

public enum ConfirmDialogButtons
{
    Ok,
    YesNo
}

public enum ConfirmDialogResult
{
    None,
    Ok,
    Yes,
    No
}
