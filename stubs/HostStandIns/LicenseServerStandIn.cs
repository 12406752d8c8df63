/*
 * STAND-IN for the licence activation server that LicenseManager.ActivateOnlineAsync posts to.
 * Protocol: POST with the JSON body {"orderKey":"...","machineId":"..."}, answered with
 * {"valid":false,"message":"...","certificate":null}. This stand-in refuses every order key, with a
 * message that says so; it issues no certificate. It reports what it received through the log
 * delegate. Any other method gets 405.
 */
using System.Net;
using System.Text.Json;

namespace HostStandIns;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly MiniHttpServer _http;

    public int Port => _http.Port;

    public LicenseServerStandIn(IPAddress bind, int port, Action<string, string> log)
    {
        _http = new MiniHttpServer(bind, port, req =>
        {
            if (req.Method != "POST")
                return new HttpResponseData(405, "text/plain; charset=utf-8", "POST only");
            string orderKey = "(ilegible)", machineId = "(ilegible)";
            try
            {
                using var doc = JsonDocument.Parse(req.Body);
                if (doc.RootElement.TryGetProperty("orderKey", out var k)) orderKey = k.ToString();
                if (doc.RootElement.TryGetProperty("machineId", out var m)) machineId = m.ToString();
            }
            catch (JsonException) { }
            log("Licencia", $"{req.Method} {req.Path} orderKey={orderKey} machineId={machineId} cuerpo={req.Body}");
            var answer = new
            {
                valid = false,
                message = $"Servidor de licencias de prueba (STAND-IN): rechaza todas las claves de pedido; la clave {orderKey} no se ha activado.",
                certificate = (string?)null,
            };
            return new HttpResponseData(200, "application/json; charset=utf-8", JsonSerializer.Serialize(answer));
        });
    }

    public void Dispose() => _http.Dispose();
}
