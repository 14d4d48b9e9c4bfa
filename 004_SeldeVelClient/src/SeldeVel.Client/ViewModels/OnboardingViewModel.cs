/*
 * Drives the account onboarding form: it fills fields from the profile already held by ApiClient,
 * validates them, and sends the completion request. A successful response runs the completion
 * callback. An email-conflict response switches the form to code verification and immediately
 * requests a code for the same email. VerifyCodeAsync then submits that code and, on success, runs
 * the same completion callback. IsLoading is shared by all three remote commands, so none of them
 * can start while another request is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Services;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.Constants;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Identity;

namespace SeldeVel.Client.ViewModels
{
    public partial class OnboardingViewModel : ObservableObject
    {
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Run on success by both CompleteAsync and VerifyCodeAsync; it may be null because every
        /// call uses ?.Invoke.
        /// </summary>
        private readonly Action _onOnboardingComplete;
        private readonly Action _onCancel;

        public List<string> Countries => CountryData.Countries;

        /// <summary>
        /// Comandos deshabilitados mientras la request remota del onboarding está en vuelo:
        /// evita doble-clic o Complete + Verify simultáneos.
        /// </summary>
        private bool CanRunRemoteOnboarding() => !IsLoading;

        /// <summary>
        /// Each change raises CanExecuteChanged for the three listed commands, so
        /// CanRunRemoteOnboarding is checked again and they disable while a request is in flight.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CompleteCommand), nameof(SendVerificationCodeCommand), nameof(VerifyCodeCommand))]
        private bool isLoading;

        /// <summary>
        /// Set only when the server reports an email conflict and never cleared in this class, so
        /// once true it stays true for this instance.
        /// </summary>
        [ObservableProperty]
        private bool isEmailConflict;

        [ObservableProperty] private string email = string.Empty;

        [ObservableProperty] private string firstName = string.Empty;
        [ObservableProperty] private string lastName = string.Empty;
        /// <summary>
        /// Defaults to today's date and is replaced only when the profile has a birth date.
        /// </summary>
        [ObservableProperty] private DateTime? birthDate = DateTime.Today;
        [ObservableProperty] private string country = "Argentina";
        [ObservableProperty] private string nickname = string.Empty;
        [ObservableProperty] private string nicknamePlaceholder = string.Empty;
        [ObservableProperty] private string errorMessage = string.Empty;
        [ObservableProperty] private string verificationInfo = string.Empty;
        [ObservableProperty] private string verificationCode = string.Empty;
        [ObservableProperty] private string providerName = "Steam";
        [ObservableProperty] private bool isExternalLogin;

        public OnboardingViewModel(ApiClient apiClient, Action onOnboardingComplete, Action onCancel)
        {
            _apiClient = apiClient;
            _onOnboardingComplete = onOnboardingComplete;
            _onCancel = onCancel;

            // Pre-poblar desde UserProfileDto en caso de que ApiClient ya haya obtenido perfiles parciales o vacíos
            if (_apiClient.CurrentUser != null)
            {
                Email = !string.IsNullOrWhiteSpace(_apiClient.CurrentUser.Email) && 
                        !_apiClient.CurrentUser.Email.EndsWith("@seldevel.local")
                        ? _apiClient.CurrentUser.Email : string.Empty;
                FirstName = _apiClient.CurrentUser.FirstName;
                LastName = _apiClient.CurrentUser.LastName;
                Country = !string.IsNullOrWhiteSpace(_apiClient.CurrentUser.Country) ? _apiClient.CurrentUser.Country : "Argentina";
                if (_apiClient.CurrentUser.BirthDate.HasValue)
                {
                    BirthDate = _apiClient.CurrentUser.BirthDate.Value;
                }

                LinkedAccountDto? account = _apiClient.CurrentUser.LinkedAccounts.FirstOrDefault();
                if (account != null)
                {
                    ProviderName = account.Provider;
                }

                // Either a linked account or the suffixed email marks the login as external, which
                // makes CompleteAsync skip the first and last name check.
                IsExternalLogin = account != null || _apiClient.CurrentUser.Email.EndsWith("@seldevel.local");
                Nickname = _apiClient.CurrentUser.Nickname ?? string.Empty;

                // The placeholder is built from every linked account's provider and external
                // username pair.
                NicknamePlaceholder = NicknameResolver.ProviderName(
                    _apiClient.CurrentUser.LinkedAccounts.Select(a => (a.Provider, a.ExternalUsername)));
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // The client session is logged out before the cancel callback runs.
            _apiClient.Logout();
            _onCancel?.Invoke();
        }

        [RelayCommand(CanExecute = nameof(CanRunRemoteOnboarding))]
        private async Task CompleteAsync()
        {
            // Validation failures return before IsLoading is set, so no request is sent and the
            // commands stay enabled.
            if (string.IsNullOrWhiteSpace(Email))
            {
                ErrorMessage = Loc.T("onboarding.emailRequired");
                return;
            }

            if (!IsExternalLogin)
            {
                if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName))
                {
                    ErrorMessage = Loc.T("onboarding.nameRequired");
                    return;
                }
            }

            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                AuthResponseDto response = await _apiClient.CompleteOnboardingAsync(Email, FirstName, LastName, BirthDate, Country, Nickname);

                if (response.Success)
                {
                    _onOnboardingComplete?.Invoke();
                }
                else if (response.EmailConflict)
                {
                    // On a conflict, the code is requested inside the same loading window with
                    // manageLoading false; IsLoading stays true until this method's finally, so
                    // the nested call cannot re-enable the commands early.
                    IsEmailConflict = true;
                    ErrorMessage = string.Empty;
                    await SendVerificationCodeCoreAsync(manageLoading: false);
                }
                else
                {
                    ErrorMessage = response.Message;
                }
            }
            finally
            {
                // Resets the flag even if the API call throws; the exception still propagates to
                // the caller.
                IsLoading = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanRunRemoteOnboarding))]
        private async Task SendVerificationCodeAsync()
        {
            await SendVerificationCodeCoreAsync(manageLoading: true);
        }

        /// <summary>
        /// manageLoading is false when a caller already owns IsLoading and will clear it itself,
        /// and true when this call must set and clear it.
        /// </summary>
        private async Task SendVerificationCodeCoreAsync(bool manageLoading)
        {
            if (manageLoading) IsLoading = true;
            ErrorMessage = string.Empty;
            VerificationInfo = string.Empty;

            try
            {
                // Link data comes from the first linked account: provider falls back to "Steam",
                // the external id to empty, and the nickname to the external username, then the
                // profile nickname, then empty.
                var user = _apiClient.CurrentUser;
                var ext = user?.LinkedAccounts.FirstOrDefault();
                var provider = ext?.Provider ?? "Steam";
                var externalId = ext?.ExternalUserId ?? string.Empty;
                var nick = ext?.ExternalUsername ?? user?.Nickname ?? string.Empty;

                AuthResponseDto response = await _apiClient.RequestEmailLinkAsync(Email, provider, externalId, nick);

                if (response.Success)
                {
                    // On success, the server's message is shown as information rather than as an
                    // error.
                    VerificationInfo = response.Message;
                }
                else
                {
                    ErrorMessage = response.Message;
                }
            }
            finally
            {
                if (manageLoading) IsLoading = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanRunRemoteOnboarding))]
        private async Task VerifyCodeAsync()
        {
            // The code must be exactly six characters: "12345" is rejected and "12a456" passes,
            // since characters are not checked to be digits.
            if (string.IsNullOrWhiteSpace(VerificationCode) || VerificationCode.Length != 6)
            {
                ErrorMessage = Loc.T("onboarding.codeLength");
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                // Sends the Email field as it currently stands, together with the entered code.
                AuthResponseDto response = await _apiClient.VerifyEmailLinkAsync(Email, VerificationCode);

                if (response.Success)
                {
                    _onOnboardingComplete?.Invoke();
                }
                else
                {
                    ErrorMessage = response.Message;
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
