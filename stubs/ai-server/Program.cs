// Stand-in for the OpenAI-style AI service the plug-in talks to (chat completions, speech to text,
// text to speech). Listens on 127.0.0.1 only. Every answer is computed from its request.
//
// Usage: ai-server PORT [--key K] [--no-speech] [--exit-after SECONDS]
//        ai-server --say TEXT OUT.wav     (writes the WAV that /audio/speech would answer, then exits)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AiServer;

public static class Program
{
    internal static string Key;
    internal static bool NoSpeech;
    static readonly object LogLock = new object();

    public static int Main(string[] args)
    {
        if (args.Length >= 3 && args[0] == "--say")
        {
            File.WriteAllBytes(args[2], Wav.Synth(args[1], 16000));
            Console.WriteLine("wrote " + args[2] + " (" + Wav.Seconds(args[1]).ToString("0.00", CultureInfo.InvariantCulture) + " s)");
            return 0;
        }
        if (args.Length < 1 || !int.TryParse(args[0], out var port) || port <= 0 || port > 65535)
        {
            Console.Error.WriteLine("usage: ai-server PORT [--key K] [--no-speech] [--exit-after SECONDS]");
            Console.Error.WriteLine("       ai-server --say TEXT OUT.wav");
            return 2;
        }
        double exitAfter = 0;
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--key": Key = args[++i]; break;
                case "--no-speech": NoSpeech = true; break;
                case "--exit-after": exitAfter = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Log("ai-server listening on http://127.0.0.1:" + port + "/ (key " + (Key == null ? "not required" : "required")
            + (NoSpeech ? ", /audio/speech off" : "") + ")");
        if (exitAfter > 0)
        {
            var t = new Timer(_ =>
            {
                Log("ai-server exiting after " + exitAfter.ToString(CultureInfo.InvariantCulture) + " s");
                Environment.Exit(0);
            }, null, TimeSpan.FromSeconds(exitAfter), Timeout.InfiniteTimeSpan);
            GC.KeepAlive(t);
        }
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (Exception e) { Log("listener stopped: " + e.Message); return 1; }
            Task.Run(() => Handle(ctx));
        }
    }

    internal static void Log(string line)
    {
        lock (LogLock)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line);
            Console.Out.Flush();
        }
    }

    internal sealed class Answer
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = Array.Empty<byte>();
        public string Note = "";
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url.AbsolutePath.TrimEnd('/');
        Answer a;
        try
        {
            byte[] body;
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            a = Route(req, path, body);
        }
        catch (Exception e)
        {
            a = Error(500, "server error: " + e.Message, "server_error");
        }
        Log(req.HttpMethod + " " + req.Url.PathAndQuery + " -> " + a.Status + " " + a.ContentType + " " + a.Body.Length + " B" + (a.Note.Length > 0 ? " | " + a.Note : ""));
        try
        {
            ctx.Response.StatusCode = a.Status;
            ctx.Response.ContentType = a.ContentType;
            ctx.Response.ContentLength64 = a.Body.Length;
            ctx.Response.OutputStream.Write(a.Body, 0, a.Body.Length);
            ctx.Response.OutputStream.Close();
        }
        catch (Exception e)
        {
            Log("  (could not answer: " + e.Message + ")");
        }
    }

    static Answer Route(HttpListenerRequest req, string path, byte[] body)
    {
        string kind = path.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase) ? "chat"
            : path.EndsWith("/audio/transcriptions", StringComparison.OrdinalIgnoreCase) ? "stt"
            : path.EndsWith("/audio/speech", StringComparison.OrdinalIgnoreCase) ? "tts"
            : null;
        if (kind == null || (kind == "tts" && NoSpeech))
            return Error(404, "Unknown path " + path, "not_found");
        if (req.HttpMethod != "POST")
            return Error(405, "Method " + req.HttpMethod + " not allowed on " + path, "method_not_allowed");
        if (Key != null && !KeyOk(req))
            return Error(401, "Incorrect API key provided", "invalid_api_key");

        if (kind == "stt") return Transcribe(req, body);

        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException e) { return Error(400, "Invalid JSON body: " + e.Message, "invalid_json"); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Error(400, "The body must be a JSON object", "invalid_json");
            string model = root.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            if (string.IsNullOrWhiteSpace(model)) return Error(400, "you must provide a model parameter", "missing_model");
            return kind == "tts" ? Speech(root, model) : Chat.Answer(root, model);
        }
    }

    static bool KeyOk(HttpListenerRequest req)
    {
        var auth = req.Headers["Authorization"];
        if (auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth.Substring(7).Trim() == Key) return true;
        var api = req.Headers["api-key"];
        return api != null && api.Trim() == Key;
    }

    internal static byte[] Json(Action<Utf8JsonWriter> write)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            write(w);
        }
        return ms.ToArray();
    }

    internal static Answer Error(int status, string message, string code)
    {
        var body = Json(w =>
        {
            w.WriteStartObject();
            w.WriteStartObject("error");
            w.WriteString("message", message);
            w.WriteString("type", status == 401 ? "authentication_error" : status >= 500 ? "server_error" : "invalid_request_error");
            w.WriteString("code", code);
            w.WriteEndObject();
            w.WriteEndObject();
        });
        return new Answer { Status = status, Body = body, Note = message };
    }

    internal static Answer Ok(byte[] json, string note) => new Answer { Body = json, Note = note };

    static Answer Speech(JsonElement root, string model)
    {
        string input = root.TryGetProperty("input", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
        if (string.IsNullOrEmpty(input)) return Error(400, "input is required", "missing_input");
        // When response_format is absent this stub answers WAV, whereas the OpenAI speech endpoint
        // defaults to mp3; it also refuses anything but wav and pcm with a 400, though the real
        // service offers mp3, opus, aac and flac too.
        string format = root.TryGetProperty("response_format", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : "wav";
        if (!string.Equals(format, "wav", StringComparison.OrdinalIgnoreCase) && !string.Equals(format, "pcm", StringComparison.OrdinalIgnoreCase))
            return Error(400, "response_format " + format + " is not offered here (wav, pcm)", "unsupported_format");
        // The voice is only logged here and may be missing, while the OpenAI speech endpoint
        // requires it and uses it to choose the voice.
        string voice = root.TryGetProperty("voice", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        // Both formats are synthesised at 16000 Hz, unlike the OpenAI service, whose pcm output is
        // 24 kHz 16-bit samples.
        var wav = Wav.Synth(input, 16000);
        if (string.Equals(format, "pcm", StringComparison.OrdinalIgnoreCase)) wav = wav.AsSpan(44).ToArray();
        return new Answer
        {
            ContentType = string.Equals(format, "pcm", StringComparison.OrdinalIgnoreCase) ? "audio/pcm" : "audio/wav",
            Body = wav,
            Note = "model=" + model + " voice=" + voice + " " + Wav.Seconds(input).ToString("0.00", CultureInfo.InvariantCulture) + " s for \"" + Chat.Clip(input, 60) + "\"",
        };
    }

    static Answer Transcribe(HttpListenerRequest req, byte[] body)
    {
        var parts = Multipart.Parse(req.ContentType, body);
        if (parts == null) return Error(400, "Expected multipart/form-data with fields model and file", "invalid_form");
        Multipart.Part file = null;
        string model = null;
        foreach (var p in parts)
        {
            if (p.Name == "model" && p.FileName == null) model = Encoding.UTF8.GetString(p.Data).Trim();
            else if (p.Name == "file") file = p;
        }
        if (string.IsNullOrWhiteSpace(model)) return Error(400, "you must provide a model parameter", "missing_model");
        if (file == null || file.Data.Length == 0) return Error(400, "you must provide a file", "missing_file");
        var sound = Wav.Read(file.Data, out var why);
        if (sound == null) return Error(400, "Could not decode the audio file: " + why, "invalid_audio");
        // The answer is always the JSON text field, and any response_format sent in the form is
        // ignored, whereas the OpenAI transcription endpoint honours it (for example text, srt or
        // verbose_json).
        var text = Wav.Transcribe(sound, out var how);
        var json = Json(w =>
        {
            w.WriteStartObject();
            w.WriteString("text", text);
            w.WriteEndObject();
        });
        return Ok(json, "model=" + model + " file=" + (file.FileName ?? "?") + " " + file.Data.Length + " B, "
            + sound.Seconds.ToString("0.00", CultureInfo.InvariantCulture) + " s, " + how + " -> \"" + text + "\"");
    }
}
