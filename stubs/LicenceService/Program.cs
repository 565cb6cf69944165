// A stand-in for the Quabelio licence service that refuses every request.
//
// It listens on 127.0.0.1 (port from the first argument, 5599 when none is given) and answers
// every method and path with HTTP 403 and {"error": "..."}. LicenceClient shows the "error" field
// of a non-success answer, so that line is what the program says. It never signs anybody in and
// never issues a licence. Point the program at it with
//   QUABELIO_LICENCE_SERVICE=http://127.0.0.1:5599/
// and stop it by killing the process.
using System.Net;
using System.Text;
using System.Text.Json;

const string Refusal = "This licence service is a stand-in and refuses every request.";

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5599;
var prefix = $"http://127.0.0.1:{port}/";

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"listening on {prefix}");

var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = Refusal }));

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        var request = context.Request;
        Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> 403");
        // The request body is read and dropped; nothing in it changes the answer.
        await request.InputStream.CopyToAsync(Stream.Null);

        var response = context.Response;
        response.StatusCode = 403;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }
    catch (Exception e) when (e is HttpListenerException or IOException)
    {
        // The caller went away; the next request is answered as usual.
    }
}
