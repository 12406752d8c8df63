// TEMPORARY PLACEHOLDER — API skeleton only; the licensing issue writes the real class.
namespace ScoreboardOcr.Core.Licensing;

public sealed record LicenseActivationResult(bool IsValid, string Message);

public sealed class LicenseManager
{
    public LicenseMode Mode { get; private set; }
    public bool IsOperational => Mode is LicenseMode.TrialActive or LicenseMode.Licensed;
    public TimeSpan RemainingTrialTime => TimeSpan.Zero;
    public string MachineId => string.Empty;
    public string LastStatusMessage => string.Empty;
    public string ActivationServerUrl => string.Empty;
    public string StoreUrl => string.Empty;
    public event Action? StateChanged;
    public bool TryLoadSavedLicense() => false;
    public bool TickTrialCheck() => false;
    public void StartTrialSession() => StateChanged?.Invoke();
    public void DeactivateLocalLicense() { }
    public void SaveSettingsOnly(string activationServerUrl, string storeUrl) { }
    public LicenseActivationResult ActivateOfflineToken(string token) => new(false, "");
    public Task<LicenseActivationResult> ActivateOnlineAsync(string orderKey, string serverUrl) => Task.FromResult(new LicenseActivationResult(false, ""));
}
