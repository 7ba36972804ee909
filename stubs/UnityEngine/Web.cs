// Stand-in for the engine's web requests (UnityEngine.Networking.UnityWebRequest, UnityWebRequestAsyncOperation,
// UploadHandler(Raw), DownloadHandler(Buffer/AudioClip), UnityEngine.WWWForm). Requests are handed on to
// System.Net.Http: SendWebRequest starts the HTTP call on a task, and the returned operation is done (polled by the
// frame loop's coroutines) once that task has finished; the result is then copied onto the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>Form fields for a POST: url-encoded, or multipart when it holds binary data.</summary>
    public partial class WWWForm
    {
        private sealed class Field
        {
            internal string Name;
            internal byte[] Data;
            internal string FileName;
            internal string MimeType;
        }

        private readonly List<Field> _fields = new List<Field>();
        private readonly string _boundary = "----StandInFormBoundary" + Guid.NewGuid().ToString("N").Substring(0, 16);
        private bool _files;

        public void AddField(string fieldName, string value)
        {
            AddField(fieldName, value, Encoding.UTF8);
        }

        public void AddField(string fieldName, string value, Encoding e)
        {
            _fields.Add(new Field { Name = fieldName, Data = (e ?? Encoding.UTF8).GetBytes(value ?? ""), MimeType = "text/plain; charset=\"utf-8\"" });
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            _files = true;
            _fields.Add(new Field
            {
                Name = fieldName,
                Data = contents ?? new byte[0],
                FileName = fileName ?? fieldName + ".dat",
                MimeType = mimeType ?? "application/octet-stream"
            });
        }

        internal string ContentType => _files
            ? "multipart/form-data; boundary=\"" + _boundary + "\""
            : "application/x-www-form-urlencoded";

        public byte[] data
        {
            get
            {
                var ms = new MemoryStream();
                if (!_files)
                {
                    var sb = new StringBuilder();
                    foreach (var f in _fields)
                    {
                        if (sb.Length > 0) sb.Append('&');
                        sb.Append(Uri.EscapeDataString(f.Name)).Append('=').Append(Uri.EscapeDataString(Encoding.UTF8.GetString(f.Data)));
                    }
                    byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                    return b;
                }
                foreach (var f in _fields)
                {
                    var head = new StringBuilder();
                    head.Append("--").Append(_boundary).Append("\r\n");
                    head.Append("Content-Disposition: form-data; name=\"").Append(f.Name).Append('"');
                    if (f.FileName != null) head.Append("; filename=\"").Append(f.FileName).Append('"');
                    head.Append("\r\n");
                    head.Append("Content-Type: ").Append(f.MimeType).Append("\r\n\r\n");
                    byte[] hb = Encoding.UTF8.GetBytes(head.ToString());
                    ms.Write(hb, 0, hb.Length);
                    ms.Write(f.Data, 0, f.Data.Length);
                    ms.Write(new byte[] { 13, 10 }, 0, 2);
                }
                byte[] end = Encoding.UTF8.GetBytes("--" + _boundary + "--\r\n");
                ms.Write(end, 0, end.Length);
                return ms.ToArray();
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public abstract partial class UploadHandler : IDisposable
    {
        internal byte[] Payload = new byte[0];

        public string contentType { get; set; }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Dispose releases the handler's native
        /// resources; the payload array simply stays with the object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Payload = data ?? new byte[0];
        }
    }

    public abstract partial class DownloadHandler : IDisposable
    {
        private byte[] _data;

        public bool isDone { get; internal set; }
        public string error { get; internal set; }

        public string text => GetText();

        protected virtual byte[] GetData() => _data;

        protected virtual string GetText()
        {
            byte[] d = GetData();
            return d == null ? "" : Encoding.UTF8.GetString(d);
        }

        /// <summary>Receives the whole response body, on the main thread, when the request ends.</summary>
        internal virtual void Complete(byte[] body)
        {
            _data = body;
            isDone = true;
        }

        /// <summary>
        /// Empty here, so the received body stays in the object; in Unity, Dispose frees the
        /// handler's native buffer.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Decodes a WAV body into an AudioClip (other audio types are refused).</summary>
    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _type;
        private AudioClip _clip;
        private bool _decoded;
        private byte[] _body;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            _type = audioType;
        }

        internal override void Complete(byte[] body)
        {
            _body = body;
            base.Complete(body);
        }

        protected override string GetText()
        {
            // The engine gives no text for an audio download unless it failed; the body is kept for error text.
            return _body == null ? "" : Encoding.UTF8.GetString(_body);
        }

        public AudioClip audioClip
        {
            get
            {
                if (!_decoded && isDone)
                {
                    _decoded = true;
                    string err;
                    // Only WAV, or UNKNOWN tried as WAV, is decoded; any other audio type yields a
                    // null clip and an error, whereas Unity also decodes formats such as OGG and
                    // MP3.
                    _clip = _type == AudioType.WAV || _type == AudioType.UNKNOWN ? Wav.Decode(_body, "clip", out err) : null;
                    if (_clip == null)
                    {
                        error = _type == AudioType.WAV ? "Failed to decode WAV data" : "Audio type " + _type + " is not supported";
                        Debug.LogError("Error: Cannot create FMOD::Sound instance for clip \"\" (" + error + ")");
                    }
                }
                return _clip;
            }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip h))
            {
                throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerAudioClip");
            }
            return h.audioClip;
        }
    }

    /// <summary>A plain RIFF/WAVE reader: PCM 8/16/24/32 bit and float32, any channel count.</summary>
    internal static class Wav
    {
        internal static AudioClip Decode(byte[] b, string name, out string error)
        {
            error = null;
            if (b == null || b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            {
                error = "not a RIFF/WAVE file";
                return null;
            }
            int format = -1, channels = 0, rate = 0, bits = 0, pos = 12, dataStart = -1, dataLen = 0;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt " && pos + 24 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, pos + 8);
                    channels = BitConverter.ToUInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToUInt16(b, pos + 22);
                    // WAVE_FORMAT_EXTENSIBLE: the real format is the first two bytes of the sub-format GUID.
                    if (format == 0xFFFE && size >= 40 && pos + 8 + 26 <= b.Length) format = BitConverter.ToUInt16(b, pos + 8 + 24);
                }
                else if (id == "data")
                {
                    dataStart = pos + 8;
                    dataLen = size < 0 || dataStart + size > b.Length ? b.Length - dataStart : size;
                    break;
                }
                if (size < 0) break;
                pos += 8 + size + (size & 1);
            }
            if (format < 0 || dataStart < 0)
            {
                error = "missing fmt or data chunk";
                return null;
            }
            if (channels < 1 || rate < 1)
            {
                error = "bad channel count or rate";
                return null;
            }
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool flt = format == 3 && bits == 32;
            if (!pcm && !flt)
            {
                error = "unsupported WAV format " + format + " / " + bits + " bit";
                return null;
            }
            int bytes = bits / 8;
            int count = dataLen / bytes;
            int frames = count / channels;
            var f = new float[frames * channels];
            for (int i = 0; i < f.Length; i++)
            {
                int o = dataStart + i * bytes;
                switch (bits)
                {
                    case 8: f[i] = (b[o] - 128) / 128f; break;
                    case 16: f[i] = BitConverter.ToInt16(b, o) / 32768f; break;
                    case 24: f[i] = ((b[o] | (b[o + 1] << 8) | ((sbyte)b[o + 2] << 16))) / 8388608f; break;
                    default: f[i] = flt ? BitConverter.ToSingle(b, o) : BitConverter.ToInt32(b, o) / 2147483648f; break;
                }
            }
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            if (f.Length > 0) clip.SetData(f, 0);
            return clip;
        }
    }

    /// <summary>The operation SendWebRequest returns; done once the HTTP task has finished.</summary>
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }

        public override bool isDone => webRequest == null || webRequest.isDone;
    }

    /// <summary>An HTTP request handed on to System.Net.Http.</summary>
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        private static int s_Pending;

        /// <summary>Host-facing: how many requests are on the wire right now (the host may wait for them).</summary>
        public static int Pending => Volatile.Read(ref s_Pending);

        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Task<Reply> _task;
        private CancellationTokenSource _cts;
        private bool _finished;
        private bool _started;
        private bool _disposed;
        private Result _result = Result.InProgress;

        private sealed class Reply
        {
            internal long Code;
            internal byte[] Body;
            internal string Error;
            internal Result Result;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method ?? kHttpVerbGET;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                r.uploadHandler = new UploadHandlerRaw(formData.data) { contentType = formData.ContentType };
            }
            return r;
        }

        public string url { get; set; }

        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        /// <summary>
        /// responseCode, error, result and the download handler's body are only copied from the
        /// finished task when isDone or result is read, through Poll, so reading responseCode alone
        /// before that stays 0; Unity fills these in itself when the request ends, without such a
        /// read.
        /// </summary>
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public Result result
        {
            get
            {
                Poll();
                return _result;
            }
        }

        public bool isDone
        {
            get
            {
                Poll();
                return _finished;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (_started) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            _headers[name] = value ?? "";
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (_started) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can't be sent twice");
            _started = true;
            var op = new UnityWebRequestAsyncOperation { webRequest = this };

            HttpRequestMessage msg;
            try
            {
                msg = Build();
            }
            catch (Exception e)
            {
                _task = Task.FromResult(new Reply { Result = Result.ConnectionError, Error = e.Message });
                return op;
            }

            _cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            Interlocked.Increment(ref s_Pending);
            _task = Task.Run(() => Run(msg, token));
            _task.ContinueWith(_ => Interlocked.Decrement(ref s_Pending), TaskScheduler.Default);
            return op;
        }

        private HttpRequestMessage Build()
        {
            var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url);
            string contentType = null;
            foreach (var h in _headers)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = h.Value;
                    continue;
                }
                msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (uploadHandler != null)
            {
                var content = new ByteArrayContent(uploadHandler.Payload ?? new byte[0]);
                string ct = contentType ?? uploadHandler.contentType ?? "application/octet-stream";
                content.Headers.TryAddWithoutValidation("Content-Type", ct);
                msg.Content = content;
            }
            return msg;
        }

        private static async Task<Reply> Run(HttpRequestMessage msg, CancellationToken token)
        {
            try
            {
                using (msg)
                using (HttpResponseMessage resp = await Client.SendAsync(msg, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    byte[] body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    int code = (int)resp.StatusCode;
                    // Any final status outside 200 to 299 counts as ProtocolError, so a 304 or
                    // other 3xx left after redirects is an error here; Unity reports ProtocolError
                    // only for codes of 400 and up.
                    bool ok = code >= 200 && code < 300;
                    return new Reply
                    {
                        Code = code,
                        Body = body,
                        Result = ok ? Result.Success : Result.ProtocolError,
                        Error = ok ? null : "HTTP/1.1 " + code + " " + (resp.ReasonPhrase ?? "")
                    };
                }
            }
            catch (OperationCanceledException)
            {
                return new Reply { Result = Result.ConnectionError, Error = token.IsCancellationRequested ? "Request timeout" : "Request aborted" };
            }
            catch (HttpRequestException e)
            {
                return new Reply { Result = Result.ConnectionError, Error = "Cannot connect to destination host (" + (e.InnerException?.Message ?? e.Message) + ")" };
            }
            catch (Exception e)
            {
                return new Reply { Result = Result.ConnectionError, Error = e.Message };
            }
        }

        // Copies a finished task's reply onto the request (on the calling, i.e. main, thread).
        private void Poll()
        {
            if (_finished || _task == null || !_task.IsCompleted) return;
            _finished = true;
            Reply r = _task.Status == TaskStatus.RanToCompletion
                ? _task.Result
                : new Reply { Result = Result.ConnectionError, Error = _task.Exception?.GetBaseException().Message ?? "Request aborted" };
            if (_aborted)
            {
                r = new Reply { Result = Result.ConnectionError, Error = "Request aborted" };
            }
            responseCode = r.Code;
            _result = r.Result;
            error = r.Error;
            if (downloadHandler != null && r.Body != null) downloadHandler.Complete(r.Body);
            else if (downloadHandler != null) downloadHandler.Complete(new byte[0]);
            _cts?.Dispose();
            _cts = null;
        }

        private bool _aborted;

        public void Abort()
        {
            if (!_started || _finished) return;
            _aborted = true;
            try
            {
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_started && !_finished) Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
