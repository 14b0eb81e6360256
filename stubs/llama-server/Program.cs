/*
 * Stand-in for the llama.cpp "llama-server" program (not available here). It takes the same
 * -m <model> --host <address> --port <n> arguments, needs the model file to exist but does not
 * read it, and serves the two endpoints FortuneKit.LocalAi uses in the same JSON shape:
 * GET /health and POST /v1/chat/completions. Instead of running a model it edits the user message
 * it is sent: lines are trimmed, runs of spaces collapse and blank lines go. Put the built
 * llama-server (with its .dll and .runtimeconfig.json) next to the application or on PATH.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

string? model = Arg("-m") ?? Arg("--model");
if (model is null || !File.Exists(model))
{
    Console.Error.WriteLine($"error: model file not found: {model}");
    return 1;
}
string host = Arg("--host") ?? "127.0.0.1";
string port = Arg("--port") ?? "8080";

using var listener = new HttpListener();
listener.Prefixes.Add($"http://{host}:{port}/");
listener.Start();
Console.Error.WriteLine($"llama-server stand-in listening on http://{host}:{port} (model {Path.GetFileName(model)})");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = context.Request.Url?.AbsolutePath switch
    {
        "/health" => (200, (object)new { status = "ok" }),
        "/v1/chat/completions" when context.Request.HttpMethod == "POST" => Complete(context.Request),
        _ => (404, new { error = new { code = 404, message = "File Not Found", type = "not_found_error" } }),
    };
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(int, object) Complete(HttpListenerRequest request)
{
    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    using var json = JsonDocument.Parse(reader.ReadToEnd());
    var messages = json.RootElement.GetProperty("messages").EnumerateArray()
        .Select(m => (Role: m.GetProperty("role").GetString(), Content: m.GetProperty("content").GetString() ?? ""))
        .ToList();
    string user = messages.LastOrDefault(m => m.Role == "user").Content ?? "";
    string reply = string.Join("\n", user.Split('\n')
        .Select(line => Regex.Replace(line, "[ \t\u3000]+", " ").Trim())
        .Where(line => line.Length > 0));
    int promptTokens = messages.Sum(m => m.Content.Length);
    return (200, new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = Path.GetFileName(model),
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
        usage = new { prompt_tokens = promptTokens, completion_tokens = reply.Length, total_tokens = promptTokens + reply.Length },
    });
}
