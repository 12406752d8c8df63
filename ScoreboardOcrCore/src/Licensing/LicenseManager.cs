/*
 * Holds the licence state the app checks before capture and outputs run. A session may run a
 * 7-minute trial once: StartTrialSession starts it on a monotonic clock and TickTrialCheck, polled
 * by the UI, reports its end once and leaves TrialExpired. A licence is an offline certificate
 * SBOCR1.<payload>.<signature> (base64url; the payload is JSON holding the machineId it was issued
 * for), signed by the vendor with ECDSA P-256/SHA-256 over "SBOCR1.<payload>". Offline activation,
 * the saved licence and the online answer all pass through the same check. Online activation posts
 * {"orderKey","machineId"} as JSON to the server URL and reads {"valid","message","certificate"}
 * back; it never throws. Settings and the saved certificate live in
 * LocalApplicationData/ScoreboardOcr, beside the program's other per-user files.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ScoreboardOcr.Core.Licensing;

public sealed record LicenseActivationResult(bool IsValid, string Message);

public sealed class LicenseManager
{
    /// <summary>
    /// Clave pública del proveedor (SubjectPublicKeyInfo ECDSA P-256 en Base64). The first commit
    /// does not hold it, so it stays empty and every certificate is refused as unverifiable.
    /// </summary>
    private const string VendorPublicKeySpkiBase64 = "";
    private const string CertificatePrefix = "SBOCR1.";
    private static readonly TimeSpan TrialLength = TimeSpan.FromMinutes(7);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private sealed record Settings(string ActivationServerUrl, string StoreUrl);
    private sealed record ServerAnswer(bool Valid, string? Message, string? Certificate);

    private readonly string _dataFolder;
    private string LicensePath => Path.Combine(_dataFolder, "license.lic");
    private string SettingsPath => Path.Combine(_dataFolder, "license-settings.json");
    /// <summary>
    /// Set once per session by the first StartTrialSession, so a trial cannot be restarted.
    /// </summary>
    private long? _trialEndMs;

    /// <summary>
    /// Monotonic milliseconds; changing the system date does not move the trial. Tests replace it.
    /// </summary>
    internal Func<long> NowMs { get; set; } = () => Environment.TickCount64;

    public LicenseMode Mode { get; private set; }
    public bool IsOperational => Mode is LicenseMode.TrialActive or LicenseMode.Licensed;
    public TimeSpan RemainingTrialTime => Mode == LicenseMode.TrialActive && _trialEndMs is long end
        ? TimeSpan.FromMilliseconds(Math.Max(0, end - NowMs()))
        : TimeSpan.Zero;
    public string MachineId { get; }
    public string LastStatusMessage { get; private set; } = string.Empty;
    public string ActivationServerUrl { get; private set; } = string.Empty;
    public string StoreUrl { get; private set; } = string.Empty;
    public event Action? StateChanged;

    public LicenseManager(string? dataFolder = null)
    {
        _dataFolder = dataFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScoreboardOcr");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}"));
        MachineId = string.Join("-", Enumerable.Range(0, 4).Select(i => Convert.ToHexString(hash, i * 2, 2)));
        try
        {
            if (File.Exists(SettingsPath) && JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) is { } s)
            {
                ActivationServerUrl = s.ActivationServerUrl ?? string.Empty;
                StoreUrl = s.StoreUrl ?? string.Empty;
            }
        }
        catch
        {
            // Ajustes ilegibles: se quedan los valores por defecto (vacíos).
        }
    }

    public bool TryLoadSavedLicense()
    {
        if (!File.Exists(LicensePath))
        {
            LastStatusMessage = "No hay ninguna licencia guardada en este equipo.";
            return false;
        }
        string text;
        try { text = File.ReadAllText(LicensePath); }
        catch (Exception ex)
        {
            LastStatusMessage = "No se pudo leer la licencia guardada: " + ex.Message;
            return false;
        }
        var error = CheckCertificate(text);
        if (error != null)
        {
            LastStatusMessage = "Licencia guardada no válida. " + error;
            return false;
        }
        SetMode(LicenseMode.Licensed, "Licencia activa en este equipo (" + MachineId + ").");
        return true;
    }

    /// <summary>
    /// True only on the tick that ends the trial; the mode is then TrialExpired, so later ticks
    /// return false.
    /// </summary>
    public bool TickTrialCheck()
    {
        if (Mode != LicenseMode.TrialActive || _trialEndMs > NowMs()) return false;
        SetMode(LicenseMode.TrialExpired, "Se cumplieron los 7 minutos de prueba de esta sesión.");
        return true;
    }

    public void StartTrialSession()
    {
        if (Mode != LicenseMode.Unlicensed) return;
        _trialEndMs ??= NowMs() + (long)TrialLength.TotalMilliseconds;
        SetMode(LicenseMode.TrialActive, "Modo Trial: 7 minutos por sesión.");
    }

    public void DeactivateLocalLicense()
    {
        try { File.Delete(LicensePath); }
        catch (Exception ex)
        {
            LastStatusMessage = "No se pudo borrar la licencia guardada: " + ex.Message;
            return;
        }
        if (Mode == LicenseMode.Licensed) SetMode(LicenseMode.Unlicensed, "Licencia desactivada en este equipo.");
    }

    public void SaveSettingsOnly(string activationServerUrl, string storeUrl)
    {
        ActivationServerUrl = activationServerUrl?.Trim() ?? string.Empty;
        StoreUrl = storeUrl?.Trim() ?? string.Empty;
        try
        {
            Directory.CreateDirectory(_dataFolder);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings(ActivationServerUrl, StoreUrl)));
        }
        catch (Exception ex)
        {
            LastStatusMessage = "No se pudieron guardar los ajustes de licencia: " + ex.Message;
        }
    }

    public LicenseActivationResult ActivateOfflineToken(string token)
    {
        var start = (token ?? string.Empty).IndexOf(CertificatePrefix, StringComparison.Ordinal);
        // The certificate is the run of non-blank characters from "SBOCR1.", so text around it is ignored.
        var cert = start < 0 ? string.Empty : new string(token![start..].TakeWhile(c => !char.IsWhiteSpace(c)).ToArray());
        var error = CheckCertificate(cert);
        if (error != null) return Refuse(error);
        try
        {
            Directory.CreateDirectory(_dataFolder);
            File.WriteAllText(LicensePath, cert);
        }
        catch (Exception ex)
        {
            return Refuse("Certificado válido, pero no se pudo guardar: " + ex.Message);
        }
        SetMode(LicenseMode.Licensed, "Licencia activada en este equipo (" + MachineId + ").");
        return new LicenseActivationResult(true, LastStatusMessage);
    }

    public async Task<LicenseActivationResult> ActivateOnlineAsync(string orderKey, string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
            return Refuse("No hay servidor de activación configurado. Introduce su URL o usa un certificado offline (SBOCR1...).");
        ServerAnswer? answer;
        try
        {
            var body = JsonSerializer.Serialize(new { orderKey = orderKey?.Trim(), machineId = MachineId });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(serverUrl.Trim(), content);
            var text = await response.Content.ReadAsStringAsync();
            try { answer = JsonSerializer.Deserialize<ServerAnswer>(text, WebJson); }
            catch (JsonException) { answer = null; }
            if (answer == null)
                return Refuse($"Respuesta no válida del servidor de activación (HTTP {(int)response.StatusCode}).");
        }
        catch (TaskCanceledException)
        {
            return Refuse("El servidor de activación no respondió a tiempo.");
        }
        catch (Exception ex)
        {
            return Refuse("No se pudo contactar con el servidor de activación: " + ex.Message);
        }

        var message = string.IsNullOrWhiteSpace(answer.Message) ? null : answer.Message;
        if (!answer.Valid) return Refuse(message ?? "El servidor rechazó la clave de compra.");
        if (string.IsNullOrWhiteSpace(answer.Certificate))
            return Refuse("El servidor aceptó la clave pero no envió ningún certificado.");
        // A valid answer only counts through the same certificate check as offline activation.
        var result = ActivateOfflineToken(answer.Certificate);
        if (!result.IsValid || message == null) return result;
        LastStatusMessage = message;
        return result with { Message = message };
    }

    /// <summary>
    /// Null when the certificate is well formed, signed by the vendor and issued for this machine;
    /// otherwise the reason it is refused.
    /// </summary>
    private string? CheckCertificate(string certificate)
    {
        var parts = certificate.Trim().Split('.');
        byte[] payload, signature;
        string? machineId;
        try
        {
            if (parts.Length != 3 || parts[0] + "." != CertificatePrefix) throw new FormatException();
            payload = FromBase64Url(parts[1]);
            signature = FromBase64Url(parts[2]);
            using var doc = JsonDocument.Parse(payload);
            machineId = doc.RootElement.GetProperty("machineId").GetString();
        }
        catch
        {
            return "Certificado mal formado: se espera SBOCR1.<datos>.<firma> tal como lo envió el proveedor.";
        }

        if (string.IsNullOrEmpty(VendorPublicKeySpkiBase64))
            return "No se puede verificar el certificado: esta versión no incluye la clave pública del proveedor.";
        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKeySpkiBase64), out _);
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256))
                return "Firma del certificado no válida.";
        }
        if (!string.Equals(machineId, MachineId, StringComparison.OrdinalIgnoreCase))
            return "Este certificado se emitió para otro equipo (" + machineId + "); el ID de este equipo es " + MachineId + ".";
        return null;
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private LicenseActivationResult Refuse(string message)
    {
        LastStatusMessage = message;
        return new LicenseActivationResult(false, message);
    }

    private void SetMode(LicenseMode mode, string message)
    {
        LastStatusMessage = message;
        if (Mode == mode) return;
        Mode = mode;
        StateChanged?.Invoke();
    }
}
