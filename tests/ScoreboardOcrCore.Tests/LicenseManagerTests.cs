/*
 * Drives LicenseManager in a fresh temporary folder per test through its trial timer under a
 * substituted clock, offline certificate activation, and online activation against an unreachable
 * port, a LicenseServerStandIn and an HttpListener with scripted answers. Each failing path is
 * expected to come back as a result carrying a message rather than an exception. After a failure,
 * Mode stays Unlicensed and no license.lic is written.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ScoreboardOcr.Core.Licensing;
using Xunit;

namespace ScoreboardOcrCore.Tests;

public sealed class LicenseManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder and never sees another
    /// test's license file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"sbocr-lic-{Guid.NewGuid():N}");
    private readonly LicenseManager _lm;

    public LicenseManagerTests() => _lm = new LicenseManager(_dir);

    public void Dispose()
    {
        // The manager may never have created the folder, so its existence is checked before
        // deleting it recursively.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>Well formed and issued for this machine, but with a signature no key verifies.</summary>
    private string UnverifiableCertificate()
    {
        // Base64url without padding: the '=' padding is trimmed, '+' becomes '-' and '/' becomes
        // '_'.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Three dot-separated parts: the prefix, a JSON payload holding this manager's own
        // MachineId, and 64 zero bytes in the signature place, each encoded with B64.
        return "SBOCR1." + B64(JsonSerializer.SerializeToUtf8Bytes(new { machineId = _lm.MachineId })) + "." + B64(new byte[64]);
    }

    [Fact]
    public void TrialCountsDownAndReportsItsEndOnce()
    {
        long now = 1_000_000;
        // The closure reads the local variable, so advancing `now` moves the manager's clock
        // without any real waiting.
        _lm.NowMs = () => now;
        int changes = 0;
        // Expected to reach 2: one raise when the trial starts and one when it expires, with no
        // raise for the refused second start.
        _lm.StateChanged += () => changes++;

        _lm.StartTrialSession();
        Assert.Equal(LicenseMode.TrialActive, _lm.Mode);
        Assert.True(_lm.IsOperational);
        now += 60_000;
        // One minute in, six minutes remain, so the trial lasts seven minutes in all.
        Assert.Equal(TimeSpan.FromMinutes(6), _lm.RemainingTrialTime);
        Assert.False(_lm.TickTrialCheck());

        now += 6 * 60_000;
        // Now at 1,000,000 + 7 × 60,000 ms, the trial is over; only the first tick that sees the
        // end returns true.
        Assert.True(_lm.TickTrialCheck());
        Assert.False(_lm.TickTrialCheck());
        Assert.Equal(LicenseMode.TrialExpired, _lm.Mode);
        Assert.False(_lm.IsOperational);
        _lm.StartTrialSession(); // no second trial in the same session
        Assert.Equal(LicenseMode.TrialExpired, _lm.Mode);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void CertificatesAreRefusedWithAMessageAndNeverSaved()
    {
        Assert.False(_lm.TryLoadSavedLicense());

        // An invalid base64 segment inside surrounding text must produce the malformed message.
        var malformed = _lm.ActivateOfflineToken("Mi licencia: SBOCR1.not-base64!.x");
        Assert.False(malformed.IsValid);
        Assert.Contains("mal formado", malformed.Message);

        // Leading spaces and a trailing CRLF must not make it malformed: the expected message is
        // the verification one.
        var unverifiable = _lm.ActivateOfflineToken("  " + UnverifiableCertificate() + "\r\n");
        Assert.False(unverifiable.IsValid);
        Assert.Contains("No se puede verificar", unverifiable.Message);
        Assert.Equal(LicenseMode.Unlicensed, _lm.Mode);
        Assert.False(File.Exists(Path.Combine(_dir, "license.lic")));

        // A certificate put in place by hand goes through the same check.
        Directory.CreateDirectory(_dir);
        // A certificate written straight into license.lic, bypassing activation.
        File.WriteAllText(Path.Combine(_dir, "license.lic"), UnverifiableCertificate());
        Assert.False(_lm.TryLoadSavedLicense());
        Assert.Equal(LicenseMode.Unlicensed, _lm.Mode);
    }

    [Fact]
    public async Task OnlineActivationAnswersWithAMessageInsteadOfThrowing()
    {
        // A URL of a single space is expected to produce a message, not an exception.
        var blank = await _lm.ActivateOnlineAsync("SBOCR-AAAA-BBBB-CCCC", " ");
        Assert.False(blank.IsValid);
        Assert.NotEmpty(blank.Message);

        // Nothing is expected to listen on loopback port 1, so the connection fails.
        var unreachable = await _lm.ActivateOnlineAsync("SBOCR-AAAA-BBBB-CCCC", "http://127.0.0.1:1/");
        Assert.False(unreachable.IsValid);
        Assert.Contains("No se pudo contactar", unreachable.Message);

        // Port 0 lets the OS pick a free port, exposed as server.Port; the callback ignores both
        // of its arguments.
        using var server = new HostStandIns.LicenseServerStandIn(IPAddress.Loopback, 0, (_, _) => { });
        var refused = await _lm.ActivateOnlineAsync("SBOCR-AAAA-BBBB-CCCC", $"http://127.0.0.1:{server.Port}/activate");
        Assert.False(refused.IsValid);
        Assert.Contains("rechaza todas las claves", refused.Message);
        Assert.Equal(LicenseMode.Unlicensed, _lm.Mode);
    }

    [Fact]
    public async Task ServerSayingValidStillNeedsAVerifiedCertificate()
    {
        // HttpListener needs a concrete port in its prefix, so a free one is taken from a
        // TcpListener bound to port 0 and released again.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/activar/";
        probe.Stop();
        using var server = new HttpListener { Prefixes = { url } };
        server.Start();
        string? request = null;
        // Serves exactly one request, keeping its body for the assertion below, and answers 200
        // with the given body; it is started before the activation call so the listener is already
        // waiting.
        async Task Answer(string body)
        {
            var ctx = await server.GetContextAsync();
            request = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = 200;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }

        // The server reports valid = true and supplies a certificate, yet the result must still be
        // invalid because the certificate fails verification.
        var answered = Answer(JsonSerializer.Serialize(new { valid = true, message = "Licencia concedida", certificate = UnverifiableCertificate() }));
        var result = await _lm.ActivateOnlineAsync("SBOCR-AAAA-BBBB-CCCC", url);
        await answered;
        // The $$ raw string keeps single braces literal; the body must match exactly, including
        // property order and the absence of whitespace.
        Assert.Equal($$"""{"orderKey":"SBOCR-AAAA-BBBB-CCCC","machineId":"{{_lm.MachineId}}"}""", request);
        Assert.False(result.IsValid);
        Assert.Contains("No se puede verificar", result.Message);
        Assert.Equal(LicenseMode.Unlicensed, _lm.Mode);

        // A non-JSON body with status 200 must give the invalid-response message.
        answered = Answer("<html>502 Bad Gateway</html>");
        var notJson = await _lm.ActivateOnlineAsync("SBOCR-AAAA-BBBB-CCCC", url);
        await answered;
        Assert.False(notJson.IsValid);
        Assert.Contains("Respuesta no válida", notJson.Message);
    }
}
