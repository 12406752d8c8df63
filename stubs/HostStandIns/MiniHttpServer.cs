/*
 * STAND-IN part: the plain HTTP/1.1 listener the host stand-ins (vMix HTTP API, CharacterWorks,
 * licence server) answer on. One request per connection: it reads the request line, the headers
 * and a Content-Length body, hands them to the handler and writes its answer with
 * "Connection: close". It binds to any address and port, 0 picking a free one (Port tells which).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HostStandIns;

public sealed record HttpRequestData(string Method, string Path, string Query, string Body);

public sealed record HttpResponseData(int Status, string ContentType, string Body);

public sealed class MiniHttpServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Func<HttpRequestData, HttpResponseData> _handler;

    public int Port { get; }

    public MiniHttpServer(IPAddress bind, int port, Func<HttpRequestData, HttpResponseData> handler)
    {
        _handler = handler;
        _listener = new TcpListener(bind, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; } // listener stopped
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var data = new MemoryStream();
                var buf = new byte[4096];
                int headerEnd;
                // Reads until the blank line that ends the headers.
                while ((headerEnd = IndexOfHeaderEnd(data.GetBuffer(), (int)data.Length)) < 0)
                {
                    var n = await stream.ReadAsync(buf);
                    if (n == 0) return;
                    data.Write(buf, 0, n);
                }

                var head = Encoding.ASCII.GetString(data.GetBuffer(), 0, headerEnd).Split("\r\n");
                var requestLine = head[0].Split(' ');
                if (requestLine.Length < 2) return;
                var contentLength = 0;
                foreach (var h in head.Skip(1))
                {
                    var colon = h.IndexOf(':');
                    if (colon > 0 && h[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(h[(colon + 1)..].Trim(), out contentLength);
                }

                var bodyStart = headerEnd + 4;
                // Only a Content-Length body is read: a request with Transfer-Encoding: chunked,
                // which HTTP/1.1 allows, reaches the handler with an empty body here.
                while (data.Length - bodyStart < contentLength)
                {
                    var n = await stream.ReadAsync(buf);
                    if (n == 0) break;
                    data.Write(buf, 0, n);
                }
                var body = Encoding.UTF8.GetString(data.GetBuffer(), bodyStart, (int)Math.Min(contentLength, data.Length - bodyStart));

                var target = requestLine[1];
                var q = target.IndexOf('?');
                var request = new HttpRequestData(requestLine[0], q < 0 ? target : target[..q], q < 0 ? string.Empty : target[(q + 1)..], body);

                var response = _handler(request);
                var payload = Encoding.UTF8.GetBytes(response.Body);
                // The reason phrase is the HttpStatusCode enum name, so 404 is sent as "NotFound"
                // and 405 as "MethodNotAllowed", not the standard "Not Found" and "Method Not
                // Allowed".
                var header = $"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n" +
                             $"Content-Type: {response.ContentType}\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
                await stream.WriteAsync(payload);
            }
            catch (IOException) { } // the caller hung up
        }
    }

    private static int IndexOfHeaderEnd(byte[] b, int length)
    {
        for (var i = 0; i + 3 < length; i++)
        {
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        }
        return -1;
    }

    public void Dispose() => _listener.Stop();
}
