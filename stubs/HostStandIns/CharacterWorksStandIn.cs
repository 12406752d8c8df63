/*
 * STAND-IN for CharacterWorks' HTTP JSON endpoint (port 5201), which the output dispatcher posts
 * its set_text commands to. It accepts a POST whose body is JSON, reports the body through the log
 * delegate and answers 200; a body that is not JSON gets 400, any other method 405.
 */
using System.Net;
using System.Text.Json;

namespace HostStandIns;

public sealed class CharacterWorksStandIn : IDisposable
{
    private readonly MiniHttpServer _http;

    public int Port => _http.Port;

    public CharacterWorksStandIn(IPAddress bind, int port, Action<string, string> log)
    {
        _http = new MiniHttpServer(bind, port, req =>
        {
            if (req.Method != "POST")
                return new HttpResponseData(405, "text/plain; charset=utf-8", "POST only");
            log("CharacterWorks", $"{req.Method} {req.Path} {req.Body}");
            try
            {
                using var _ = JsonDocument.Parse(req.Body);
            }
            catch (JsonException ex)
            {
                return new HttpResponseData(400, "text/plain; charset=utf-8", "JSON no válido: " + ex.Message);
            }
            return new HttpResponseData(200, "application/json", "{\"status\":\"ok\"}");
        });
    }

    public void Dispose() => _http.Dispose();
}
