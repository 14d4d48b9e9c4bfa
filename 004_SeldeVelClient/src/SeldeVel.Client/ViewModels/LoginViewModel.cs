/*
 * Drives a sign-in screen: email and password login, registration, password reset by emailed code,
 * resending the confirmation email, and Steam or Google sign-in through a desktop OAuth flow.
 * Toolkit-generated bindable properties hold the form inputs and the mode flags that decide which
 * panel is shown. Commands read these properties, call ApiClient, and write the outcome back into
 * ErrorMessage, which carries both errors and success notices. IsLoading is shared state: each
 * remote command sets it while its request runs, and its change re-evaluates CanExecute on all six
 * remote commands. A successful sign-in ends by invoking the callback passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Services;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Constants;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly ApiClient _apiClient;
    /// <summary>
    /// Called with no arguments once a login is accepted. It is invoked with ?., so a null callback
    /// only skips that step.
    /// </summary>
    private readonly Action _onLoginSuccess;

    public List<string> Countries => CountryData.Countries;

    public bool TimeAttackEnabled => ReleaseFeatures.TimeAttack;

    public IReadOnlyList<LanguageOption> LanguageOptions => LanguagePreference.Options;

    /// <summary>
    /// Reads and writes the language through the Loc singleton rather than through a field. A
    /// change is raised only when SetLanguage reports that it accepted the code.
    /// </summary>
    public string SelectedLanguageCode
    {
        get => Loc.Instance.CurrentLanguage;
        set
        {
            if (Loc.Instance.SetLanguage(value))
                OnPropertyChanged(nameof(SelectedLanguageCode));
        }
    }

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _isPasswordVisible;

    [ObservableProperty]
    private string _nickname = string.Empty;

    [ObservableProperty]
    private string _firstName = string.Empty;

    [ObservableProperty]
    private string _lastName = string.Empty;

    /// <summary>
    /// Starts as today's date. Because the type is nullable, the binding can clear it, and
    /// RegisterAsync then receives null.
    /// </summary>
    [ObservableProperty]
    private DateTime? _birthDate = DateTime.Today;

    [ObservableProperty]
    private string _country = "Argentina";

    [ObservableProperty]
    private bool _isRegistering;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Each change re-queries CanRunRemoteAuth for the listed commands, so the bound controls
    /// disable while IsLoading is true and enable again when it is reset.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [NotifyCanExecuteChangedFor(nameof(SteamLoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoogleLoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendResetCodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmResetPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResendConfirmationCommand))]
    private bool _isLoading;

    /// <summary>
    /// Copied onto ApiClient.RememberMe at the start of each sign-in command, so the value at the
    /// moment of submitting is the one used.
    /// </summary>
    [ObservableProperty]
    private bool _rememberMe = true;

    [ObservableProperty]
    private bool _isForgotPassword;

    [ObservableProperty]
    private bool _isResettingPassword;

    [ObservableProperty]
    private string _resetCode = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private bool _needsEmailConfirmation;

    [ObservableProperty]
    private bool _newsletterEnabled;

    [ObservableProperty]
    private bool _challengeInformationEnabled;

    public LoginViewModel(ApiClient apiClient, Action onLoginSuccess)
    {
        _apiClient = apiClient;
        _onLoginSuccess = onLoginSuccess;
        // The Loc singleton keeps a reference to this instance through the handler for as long as
        // the subscription stays in place.
        Loc.Instance.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(SelectedLanguageCode));
        // IsRegistering keeps its value here. It is raised again so that bindings which build text
        // from it re-read that text in the new language.
        OnPropertyChanged(nameof(IsRegistering));
    }

    private bool CanRunRemoteAuth() => !IsLoading;

    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    [RelayCommand]
    private void ToggleRegisterMode()
    {
        // Only the register flag flips. IsForgotPassword is left unchanged, and the stale message
        // and confirmation prompt are cleared.
        IsRegistering = !IsRegistering;
        ErrorMessage = string.Empty;
        NeedsEmailConfirmation = false;
    }

    [RelayCommand]
    private void ForgotPassword()
    {
        // Entering the reset flow turns off registration and returns to the first step, where the
        // user requests a code.
        IsForgotPassword = true;
        IsResettingPassword = false;
        IsRegistering = false;
        ErrorMessage = string.Empty;
        NeedsEmailConfirmation = false;
    }

    [RelayCommand]
    private void CancelForgotPassword()
    {
        IsForgotPassword = false;
        IsResettingPassword = false;
        ErrorMessage = string.Empty;
        NeedsEmailConfirmation = false;
    }

    [RelayCommand(CanExecute = nameof(CanRunRemoteAuth))]
    private async Task SendResetCodeAsync()
    {
        // Validation runs before IsLoading is set, so a missing email returns without toggling the
        // commands.
        if (string.IsNullOrWhiteSpace(Email))
        {
            ErrorMessage = Loc.T("login.emailForLink");
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            var response = await _apiClient.ForgotPasswordAsync(Email);
            // The view moves to the code-entry step whatever the response reports. The server's
            // message is shown through ErrorMessage.
            IsResettingPassword = true;
            ErrorMessage = response.Message;
        }
        finally { IsLoading = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRunRemoteAuth))]
    private async Task ResendConfirmationAsync()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            ErrorMessage = Loc.T("login.emailRequired");
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            ErrorMessage = (await _apiClient.ResendConfirmationAsync(Email)).Message;
            NeedsEmailConfirmation = true;
        }
        finally { IsLoading = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRunRemoteAuth))]
    private async Task ConfirmResetPasswordAsync()
    {
        if (string.IsNullOrWhiteSpace(ResetCode))
        {
            ErrorMessage = Loc.T("login.codeRequired");
            return;
        }
        // The whitespace check rejects, for example, six spaces, and the length check rejects
        // "abc12" (5 characters). "abc123" passes both.
        if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 6)
        {
            ErrorMessage = Loc.T("login.passwordMinLength");
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            // Email is sent exactly as it is bound from the earlier step; it is not checked again
            // here.
            var response = await _apiClient.ResetPasswordAsync(Email, ResetCode, NewPassword);
            if (response.Success)
            {
                IsForgotPassword = false;
                IsResettingPassword = false;
                // On success the user returns to the login panel, and ErrorMessage shows a
                // localized confirmation instead of the server's text.
                ErrorMessage = Loc.T("login.passwordResetOk");
            }
            else
                ErrorMessage = response.Message;
        }
        finally { IsLoading = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRunRemoteAuth))]
    private async Task SubmitAsync()
    {
        ErrorMessage = string.Empty;
        NeedsEmailConfirmation = false;
        // IsLoading is set before validation. The validation returns sit inside try, so finally
        // still clears the flag on those paths.
        IsLoading = true;
        _apiClient.RememberMe = RememberMe;

        try
        {
            if (IsRegistering)
            {
                if (string.IsNullOrWhiteSpace(Email))
                {
                    ErrorMessage = Loc.T("login.emailRequired");
                    return;
                }
                // Registration checks email, first name and last name; Password and Nickname go to
                // the server unchecked.
                if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName))
                {
                    ErrorMessage = Loc.T("login.nameRequired");
                    return;
                }

                var registerResponse = await _apiClient.RegisterAsync(
                    Email, Nickname, Password, FirstName, LastName, BirthDate, Country,
                    NewsletterEnabled, TimeAttackEnabled && ChallengeInformationEnabled);
                if (registerResponse.Success)
                {
                    IsRegistering = false;
                    NeedsEmailConfirmation = true;
                    // An empty server message falls back to the localized "check your email" text.
                    ErrorMessage = string.IsNullOrWhiteSpace(registerResponse.Message)
                        ? Loc.T("login.checkEmail")
                        : registerResponse.Message;
                }
                else
                    ErrorMessage = registerResponse.Message;
                return;
            }

            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = Loc.T("login.emailPasswordRequired");
                return;
            }

            var loginResponse = await _apiClient.LoginAsync(Email, Password);
            // A success flag alone is not enough; a non-empty token is also required before the
            // callback runs.
            if (loginResponse.Success && !string.IsNullOrEmpty(loginResponse.Token))
                _onLoginSuccess?.Invoke();
            else
            {
                // On failure, the server decides whether to show the resend-confirmation prompt.
                NeedsEmailConfirmation = loginResponse.RequiresEmailConfirmation;
                ErrorMessage = loginResponse.Message;
            }
        }
        finally { IsLoading = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRunRemoteAuth))]
    private async Task SteamLoginAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        _apiClient.RememberMe = RememberMe;

        try
        {
            // RunAsync returns null when the flow cannot start. Otherwise it returns the final
            // poll result, whose Status selects the branch below.
            var poll = await DesktopOAuthFlow.RunAsync(_apiClient, "/api/auth/steam/login");
            if (poll is null)
            {
                ErrorMessage = Loc.T("login.steamError", Loc.T("auth.networkError", "start"));
                return;
            }

            // Status is compared without regard to case. "ready" is accepted only together with a
            // token.
            if (string.Equals(poll.Status, "ready", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(poll.Token))
            {
                // The token is installed first, and a profile fetch then confirms that it works. A
                // null profile counts as failure, so the callback is not invoked.
                _apiClient.SetToken(poll.Token);
                var profile = await _apiClient.GetProfileAsync();
                if (profile is not null)
                    _onLoginSuccess?.Invoke();
                else
                    ErrorMessage = Loc.T("login.steamTokenFailed");
            }
            else if (string.Equals(poll.Status, "expired", StringComparison.OrdinalIgnoreCase))
                ErrorMessage = Loc.T("login.steamTimeout");
            else
                ErrorMessage = Loc.T("login.steamError", poll.Message ?? poll.Status);
        }
        catch (Exception ex)
        {
            // Exceptions from the flow or the profile fetch are turned into the Steam error text,
            // so they do not escape the command.
            ErrorMessage = Loc.T("login.steamError", ex.Message);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRunRemoteAuth))]
    private async Task GoogleLoginAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        _apiClient.RememberMe = RememberMe;

        try
        {
            // This runs the same sequence as SteamLoginAsync against the Google endpoint, using
            // the Google-specific localized messages.
            var poll = await DesktopOAuthFlow.RunAsync(_apiClient, "/api/auth/google/login");
            if (poll is null)
            {
                ErrorMessage = Loc.T("login.googleError", Loc.T("auth.networkError", "start"));
                return;
            }

            if (string.Equals(poll.Status, "ready", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(poll.Token))
            {
                _apiClient.SetToken(poll.Token);
                var profile = await _apiClient.GetProfileAsync();
                if (profile is not null)
                    _onLoginSuccess?.Invoke();
                else
                    ErrorMessage = Loc.T("login.googleTokenFailed");
            }
            else if (string.Equals(poll.Status, "expired", StringComparison.OrdinalIgnoreCase))
                ErrorMessage = Loc.T("login.googleTimeout");
            else
                ErrorMessage = Loc.T("login.googleError", poll.Message ?? poll.Status);
        }
        catch (Exception ex)
        {
            // As in the Steam command, any exception becomes a displayed error, and finally still
            // resets IsLoading.
            ErrorMessage = Loc.T("login.googleError", ex.Message);
        }
        finally { IsLoading = false; }
    }
}
