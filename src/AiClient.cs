/*
 * Talks to OpenAI compatible HTTP endpoints from Unity coroutines for chat replies, speech to text
 * and text to speech. Each coroutine reports through a (result, error) callback that carries
 * either a result or an error message. JSON requests are built by string concatenation with Esc.
 * Replies are read back with Str, which scans for the first string value under a key and is not a
 * full parser. Endpoints, keys and models come from AiConfig, and Join turns each base URL into a
 * full endpoint. The code here only switches the static flags ThinkOff, JsonMode and ChatTts one
 * way, so once a server rejects a feature, every later call in the session skips it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace PetCompanion
{
    static class AiClient
    {
        // escape a string to put inside json
        internal static string Esc(string s)
        {
            var b = new StringBuilder();
            // A null input escapes to an empty string instead of throwing.
            var t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                var c = t[i];
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '"': b.Append("\\\""); break;
                    case '\n': b.Append("\\n"); break;
                    // Carriage returns are dropped rather than escaped, so a \r\n line break comes
                    // out as just \n.
                    case '\r': break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.ToString();
        }

        // pull a string field out of a json object by key
        internal static string Str(string json, string key, int from = 0)
        {
            // The quoted key is matched literally and ordinally from the given offset, so callers
            // pass from to skip earlier text; the first match after it wins, whatever its nesting
            // depth.
            var i = json.IndexOf("\"" + key + "\"", from, StringComparison.Ordinal);
            if (i < 0) return null;
            // key.Length + 2 steps past the key and its two quotes before the search for the
            // colon.
            i = json.IndexOf(':', i + key.Length + 2);
            if (i < 0) return null;
            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            // Only string values are read; a number, object, JSON null or missing value returns
            // null.
            if (i >= json.Length || json[i] != '"') return null;
            i++;
            var b = new StringBuilder();
            // Reading stops at the first unescaped quote; if there is none, everything up to the
            // end of the text is returned.
            while (i < json.Length && json[i] != '"')
            {
                var c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    i++;
                    var d = json[i];
                    switch (d)
                    {
                        case 'n': b.Append('\n'); break;
                        case 't': b.Append('\t'); break;
                        // Escaped \r is dropped, which matches what Esc does.
                        case 'r': break;
                        case 'u':
                            int code;
                            if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4),
                                System.Globalization.NumberStyles.HexNumber, null, out code))
                            { b.Append((char)code); i += 4; }
                            break;
                        // Any other escaped character is kept as itself, so \" becomes a quote and
                        // \\ becomes one backslash.
                        default: b.Append(d); break;
                    }
                    i++;
                    continue;
                }
                b.Append(c);
                i++;
            }
            return b.ToString();
        }

        /// <summary>
        /// Sends the persona as the system message, followed by the history, and calls done once
        /// with either the reply text or an error.
        /// </summary>
        internal static IEnumerator Chat(string system, List<string[]> history, Action<string, string> done)
        {
            var msgs = new StringBuilder();
            msgs.Append("{\"role\":\"system\",\"content\":\"").Append(Esc(system)).Append("\"}");
            // Each history entry is a pair {role, content}; only the content is escaped, so the
            // role must already be JSON-safe.
            foreach (var m in history) msgs.Append(",{\"role\":\"").Append(m[0]).Append("\",\"content\":\"").Append(Esc(m[1])).Append("\"}");

            // At most three attempts are made. A 400 first drops the thinking switch, then JSON
            // mode. Each flag can cause only one retry, because it is read as true and then set
            // false, so the third attempt always ends by calling done. For example, three 400s
            // with both flags on try with both, then with JSON mode only, then plain, and report
            // the third error.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // The flags are read again on every attempt, so a retry picks up the change made
                // by the previous failure.
                var asJson = JsonMode;
                var noThink = NoThink(AiConfig.Url.Value);
                // max_tokens 120 keeps replies short. The NoThink fragment starts with its own
                // comma, so it can be spliced in or left empty.
                var body = "{\"model\":\"" + Esc(AiConfig.Model.Value) + "\",\"temperature\":0.8,\"max_tokens\":120"
                    + noThink
                    + (asJson ? ",\"response_format\":{\"type\":\"json_object\"}" : "")
                    + ",\"messages\":[" + msgs + "]}";
                // The using block disposes the request before a continue starts the next attempt.
                using (var r = new UnityWebRequest(Join(AiConfig.Url.Value, "/chat/completions"), "POST"))
                {
                    r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    r.downloadHandler = new DownloadHandlerBuffer();
                    r.SetRequestHeader("Content-Type", "application/json");
                    // A blank key sends no Authorization header at all; a set key is trimmed
                    // first.
                    if (!string.IsNullOrWhiteSpace(AiConfig.Key.Value))
                        r.SetRequestHeader("Authorization", "Bearer " + AiConfig.Key.Value.Trim());
                    // timeout is in seconds.
                    r.timeout = 40;
                    yield return r.SendWebRequest();

                    if (r.result != UnityWebRequest.Result.Success)
                    {
                        // Only a 400 is taken as a rejected option; any other failure is reported
                        // at once through Fail.
                        if (noThink.Length > 0 && r.responseCode == 400)
                        {
                            ThinkOff = false;
                            Plugin.Log.LogInfo("Pet AI: server rejected the no-thinking switch, retrying without it");
                            continue;
                        }
                        if (asJson && r.responseCode == 400)
                        {
                            JsonMode = false;
                            Plugin.Log.LogInfo("Pet AI: server rejected JSON mode, retrying without it");
                            continue;
                        }
                        done(null, Fail(r));
                        yield break;
                    }
                    // The reply is the first "content" string in the response. If content is JSON
                    // null, Str gives null and the raw body is reported as an empty reply.
                    var at = r.downloadHandler.text.IndexOf("\"content\"", StringComparison.Ordinal);
                    var content = at >= 0 ? Str(r.downloadHandler.text, "content", at) : null;
                    if (string.IsNullOrWhiteSpace(content)) done(null, "empty reply: " + r.downloadHandler.text);
                    else done(content, null);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Starts true; Chat clears it the first time a server answers 400 to a request carrying
        /// the no-thinking fragment.
        /// </summary>
        internal static bool ThinkOff = true;
        /// <summary>
        /// Starts true; Chat clears it when a 400 follows a JSON-mode request that had no thinking
        /// fragment.
        /// </summary>
        internal static bool JsonMode = true;

        /// <summary>
        /// Returns the extra request field that turns thinking off for two recognised hosts,
        /// matched as lowercase substrings of the URL, and each host gets its own form of the
        /// field. Any other URL, a blank URL or a cleared ThinkOff gives an empty string.
        /// </summary>
        static string NoThink(string url)
        {
            if (!ThinkOff || string.IsNullOrWhiteSpace(url)) return "";
            var u = url.ToLowerInvariant();
            if (u.Contains("api.deepseek.com"))
                return ",\"thinking\":{\"type\":\"disabled\"}";
            if (u.Contains("siliconflow"))
                return ",\"enable_thinking\":false";
            return "";
        }

        /// <summary>
        /// Posts the WAV bytes as multipart form data to /audio/transcriptions. Blank speech to
        /// text settings fall back to the chat URL, the chat key and whisper-1. The trimmed "text"
        /// field goes to done, and a blank transcript becomes the error "no speech heard".
        /// </summary>
        internal static IEnumerator Transcribe(byte[] wav, Action<string, string> done)
        {
            var baseUrl = AiConfig.Pick(AiConfig.SttUrl.Value, AiConfig.Url.Value);
            var key = AiConfig.Pick(AiConfig.SttKey.Value, AiConfig.Key.Value);
            var form = new WWWForm();
            form.AddField("model", AiConfig.Pick(AiConfig.SttModel.Value, "whisper-1"));
            form.AddBinaryData("file", wav, "speech.wav", "audio/wav");
            using (var r = UnityWebRequest.Post(Join(baseUrl, "/audio/transcriptions"), form))
            {
                if (!string.IsNullOrWhiteSpace(key)) r.SetRequestHeader("Authorization", "Bearer " + key);
                r.timeout = 40;
                yield return r.SendWebRequest();
                if (r.result != UnityWebRequest.Result.Success) { done(null, Fail(r)); yield break; }
                var t = Str(r.downloadHandler.text, "text");
                done(string.IsNullOrWhiteSpace(t) ? null : t.Trim(), string.IsNullOrWhiteSpace(t) ? "no speech heard" : null);
            }
        }

        /// <summary>
        /// Guesses chat-style audio from the TTS URL and model together, using a lowercase
        /// substring test for the marker below.
        /// </summary>
        static bool LooksLikeChatTts()
        {
            var u = (AiConfig.TtsUrl.Value + " " + AiConfig.TtsModel.Value).ToLowerInvariant();
            return u.Contains("mimo");
        }

        // true once this session has proven the server speaks only chat audio,
        //   so later speech skips the wasted /audio/speech call
        internal static bool ChatTts;

        /// <summary>
        /// Goes straight to SpeakChat when chat audio is already known or guessed. Otherwise it
        /// tries /audio/speech and falls back to SpeakChat only when that error begins with 404.
        /// This works because SpeakSpeech puts the status code first; a network failure with no
        /// status starts with 0 and is passed on unchanged.
        /// </summary>
        internal static IEnumerator Speak(string text, Action<AudioClip, string> done)
        {
            if (ChatTts || LooksLikeChatTts()) { yield return SpeakChat(text, done); yield break; }

            string err = null;
            AudioClip clip = null;
            // The lambda captures SpeakSpeech's result so it can be checked before done is called.
            yield return SpeakSpeech(text, (c, e) => { clip = c; err = e; });
            if (clip == null && err != null && err.StartsWith("404"))
            {
                // the server only offers chat audio (Xiaomi MiMo), so try that, once
                ChatTts = true;
                Plugin.Log.LogInfo("Pet voice: /audio/speech not found, switching to chat style text to speech");
                yield return SpeakChat(text, done);
            }
            else done(clip, err);
        }

        // text to speech over an OpenAI style /audio/speech endpoint
        static IEnumerator SpeakSpeech(string text, Action<AudioClip, string> done)
        {
            // TtsUrl is used as it is, while a blank key falls back to the LLM key and a blank
            // model or voice falls back to tts-1 or alloy.
            var baseUrl = AiConfig.TtsUrl.Value;
            var key = AiConfig.Pick(AiConfig.TtsKey.Value, AiConfig.Key.Value);
            var body = "{\"model\":\"" + Esc(AiConfig.Pick(AiConfig.TtsModel.Value, "tts-1"))
                + "\",\"voice\":\"" + Esc(AiConfig.Pick(AiConfig.TtsVoice.Value, "alloy"))
                + "\",\"response_format\":\"wav\""
                + ",\"input\":\"" + Esc(text) + "\"}";
            using (var r = new UnityWebRequest(Join(baseUrl, "/audio/speech"), "POST"))
            {
                r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                // The reply is decoded straight into an AudioClip as WAV, which matches the
                // response_format requested in the body.
                r.downloadHandler = new DownloadHandlerAudioClip(Join(baseUrl, "/audio/speech"), AudioType.WAV);
                r.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrWhiteSpace(key)) r.SetRequestHeader("Authorization", "Bearer " + key);
                r.timeout = 40;
                yield return r.SendWebRequest();
                // The error string starts with the status code instead of going through Fail, and
                // Speak depends on that for its 404 test.
                if (r.result != UnityWebRequest.Result.Success)
                    done(null, r.responseCode + " " + r.error + " " + Join(baseUrl, "/audio/speech"));
                else done(DownloadHandlerAudioClip.GetContent(r), null);
            }
        }

        // text to speech over a chat/completions endpoint that returns audio in a
        //   message extension field instead of calling /audio/speech,
        //   for example Xiaomi MiMo
        static IEnumerator SpeakChat(string text, Action<AudioClip, string> done)
        {
            var url = Join(AiConfig.TtsUrl.Value, "/chat/completions");
            var key = AiConfig.Pick(AiConfig.TtsKey.Value, AiConfig.Key.Value);
            var style = AiConfig.Pick(AiConfig.TtsStyle.Value,
                "A cute, lively small pet speaking in a light, playful, natural tone at a relaxed pace.");
            // The style instruction goes in as the user message and the text to speak as the
            // assistant message, and the audio options ask for WAV in the chosen voice.
            var body = "{\"model\":\"" + Esc(AiConfig.Pick(AiConfig.TtsModel.Value, "mimo-v2.5-tts"))
                + "\",\"messages\":[{\"role\":\"user\",\"content\":\"" + Esc(style) + "\"},"
                + "{\"role\":\"assistant\",\"content\":\"" + Esc(text) + "\"}]"
                + ",\"audio\":{\"format\":\"wav\",\"voice\":\"" + Esc(AiConfig.Pick(AiConfig.TtsVoice.Value, "Mia")) + "\"}}";

            using (var r = new UnityWebRequest(url, "POST"))
            {
                r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                r.downloadHandler = new DownloadHandlerBuffer();
                r.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrWhiteSpace(key))
                {
                    r.SetRequestHeader("Authorization", "Bearer " + key.Trim());
                    // The trimmed key is sent both as a bearer token and as an api-key header.
                    r.SetRequestHeader("api-key", key.Trim());
                }
                r.timeout = 40;
                yield return r.SendWebRequest();

                if (r.result != UnityWebRequest.Result.Success)
                { done(null, Fail(r)); yield break; }

                var json = r.downloadHandler.text;
                // The base64 audio is the first "data" string after the first "audio" key. When it
                // is missing, the error shows at most 200 characters of the reply.
                var at = json.IndexOf("\"audio\"", StringComparison.Ordinal);
                var data = at >= 0 ? Str(json, "data", at) : null;
                if (string.IsNullOrEmpty(data))
                { done(null, "no audio in reply: " + (json.Length > 200 ? json.Substring(0, 200) : json)); yield break; }

                AudioClip clip;
                // Both an invalid base64 string and a WAV that makes Wav read past the buffer
                // throw here, and both are reported as bad audio.
                try { clip = Wav(Convert.FromBase64String(data)); }
                catch (Exception e) { done(null, "bad audio: " + e.Message); yield break; }
                // Wav returns null for anything it cannot decode, and that becomes the unsupported
                // format error.
                done(clip, clip == null ? "unsupported audio format" : null);
            }
        }

        /// <summary>
        /// Walks the RIFF chunks, taking format fields from "fmt " and samples from "data", and
        /// returns null for anything it can't decode.
        /// </summary>
        static AudioClip Wav(byte[] b)
        {
            // 44 bytes is the size of the smallest standard header that holds both fmt and data
            // chunks.
            if (b == null || b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            // These defaults apply when no fmt chunk comes before data: mono 16-bit PCM at 24000
            // Hz. Chunks start at 12, after the RIFF id, its size and the form type, and the form
            // type is not checked.
            int format = 1, channels = 1, rate = 24000, bits = 16, pos = 12, dataStart = -1, dataLen = 0;
            while (pos + 8 <= b.Length)
            {
                var id = Encoding.ASCII.GetString(b, pos, 4);
                // Each chunk is a 4 byte id followed by a 4 byte size, then that many bytes of
                // content.
                var size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    // Offsets inside fmt are the format tag at 8, channels at 10, sample rate at
                    // 12 and bits per sample at 22; the byte rate and block align in between are
                    // skipped.
                    format = BitConverter.ToInt16(b, pos + 8);
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data")
                {
                    dataStart = pos + 8;
                    // A negative or overlong size is read as running to the end of the buffer. For
                    // example, a size read as -1, with data starting at 44 in a 10044 byte buffer,
                    // gives 10000 bytes.
                    dataLen = size < 0 || dataStart + size > b.Length ? b.Length - dataStart : size;
                    break;
                }
                // Chunks are padded to an even length, so an odd size of 3 advances by 8 + 3 + 1 =
                // 12.
                pos += 8 + size + (size & 1);
            }
            // No data chunk, or a channel count below 1, gives null.
            if (dataStart < 0 || channels < 1) return null;
            // plain pcm (1) or float (3) at 16 or 32 bits
            if ((format != 1 && format != 3) || (bits != 16 && bits != 32)) return null;

            // count is in single-channel samples and drops any trailing partial sample. For
            // example, 48000 bytes of 16-bit stereo give 24000 samples, which is 12000 frames, or
            // half a second at 24000 Hz.
            int sampleBytes = bits / 8, count = dataLen / sampleBytes;
            var samples = new float[count];
            // 16-bit values are divided by 32768 to land between -1 and just under 1. 32-bit
            // floats are used as they are, and 32-bit integers are divided by int.MaxValue.
            for (int i = 0; i < count; i++)
                samples[i] = bits == 16 ? BitConverter.ToInt16(b, dataStart + i * 2) / 32768f
                    : format == 3 ? BitConverter.ToSingle(b, dataStart + i * 4)
                    : BitConverter.ToInt32(b, dataStart + i * 4) / (float)int.MaxValue;
            // Samples are interleaved, so the clip length in frames is count divided by channels.
            var clip = AudioClip.Create("PetCloudVoice", count / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Trims spaces and trailing slashes from the base, then adds path unless the base already
        /// ends with it, ignoring case. For example, a base ending in "/v1/" becomes
        /// ".../v1/chat/completions", and a base already ending in /chat/completions is used
        /// unchanged.
        /// </summary>
        static string Join(string baseUrl, string path)
        {
            var u = baseUrl.Trim().TrimEnd('/');
            return u.EndsWith(path, StringComparison.OrdinalIgnoreCase) ? u : u + path;
        }

        /// <summary>
        /// Builds "HTTP &lt;code&gt; &lt;message&gt;", preferring the first "message" string in the
        /// reply body, then the whole body, then Unity's error text when the body is empty. For
        /// example, a 401 whose body holds "message":"bad key" gives "HTTP 401 bad key".
        /// </summary>
        static string Fail(UnityWebRequest r)
        {
            var body = r.downloadHandler != null ? r.downloadHandler.text : "";
            var m = string.IsNullOrEmpty(body) ? null : Str(body, "message");
            return "HTTP " + r.responseCode + " " + (m ?? (string.IsNullOrEmpty(body) ? r.error : body));
        }
    }
}
