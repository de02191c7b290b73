/*
 * Backs a license activation screen where the user either enters a key to activate online or
 * starts a free trial through the injected LicenseChecker. Both commands follow the same path: set
 * IsBusy and a neutral status, await the checker, then pass the returned LicenseInfo to
 * HandleResult, which fills the bound status, plan and expiry properties. Any exception becomes a
 * red error message, and IsBusy is cleared in finally whatever the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELLATRA.Licensing;

namespace MELLATRA.UI.ViewModels;

public partial class LicenseActivationViewModel : ObservableObject
{
    private readonly LicenseChecker _checker;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateOnlineCommand))]
    private string _licenseKey = string.Empty;
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;
    /// <summary>
    /// Holds a hex colour string: grey while a request runs, red for errors or failed states, green
    /// for success.
    /// </summary>
    [ObservableProperty] private string _statusColor   = "#555555";
    [ObservableProperty] private bool   _isActivated;
    [ObservableProperty] private string _planText      = string.Empty;
    [ObservableProperty] private string _expiryText    = string.Empty;

    public LicenseActivationViewModel(LicenseChecker checker)
    {
        _checker = checker;
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateOnlineAsync()
    {
        IsBusy        = true;
        StatusMessage = "Connecting to license server…";
        StatusColor   = "#555555";
        try
        {
            // Trimming here matches the trimmed length check in CanActivate, so surrounding
            // whitespace is never sent.
            var result = await _checker.ActivateAsync(LicenseKey.Trim());
            HandleResult(result);
        }
        catch (Exception ex)
        {
            // Only the status text and colour change on an exception; IsActivated and the plan and
            // expiry texts keep their earlier values.
            StatusMessage = $"Error: {ex.Message}";
            StatusColor   = "#e53935";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The key must be at least 10 characters once surrounding whitespace is trimmed.
    /// NotifyCanExecuteChangedFor on LicenseKey makes the command re-check this whenever it changes.
    /// </summary>
    private bool CanActivate() => !IsBusy && LicenseKey.Trim().Length >= 10;

    [RelayCommand]
    private async Task StartTrialAsync()
    {
        IsBusy        = true;
        StatusMessage = "Starting free trial…";
        StatusColor   = "#555555";
        try
        {
            var result = await _checker.StartTrialAsync();
            HandleResult(result);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            StatusColor   = "#e53935";
        }
        finally { IsBusy = false; }
    }

    private void HandleResult(LicenseInfo info)
    {
        // Only Active and Trial count as success; every other state goes to the failure branch.
        if (info.State is LicenseState.Active or LicenseState.Trial)
        {
            IsActivated = true;
            StatusColor = "#2e7d32";
            // A null Plan falls back to the state name, for example "Trial".
            PlanText    = info.Plan ?? info.State.ToString();
            ExpiryText  = info.ExpiresAt is null ? "Lifetime" : $"Expires: {info.ExpiresAt:dd MMM yyyy}";
            // ExpiryText is assigned first because both messages embed it.
            StatusMessage = info.State == LicenseState.Trial
                ? $"30-day free trial activated! {ExpiryText}"
                : $"License activated successfully! {ExpiryText}";
        }
        else
        {
            StatusColor   = "#e53935";
            // Failure leaves IsActivated unchanged, so an earlier success stays true; unlisted
            // states get the generic message.
            StatusMessage = info.State switch
            {
                LicenseState.Expired  => "This license has expired. Please renew.",
                LicenseState.Revoked  => "This license has been revoked. Contact support.",
                _                     => "Activation failed. Check your key and try again."
            };
        }
    }
}
