using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Alritia.Games
{
    /// <summary>
    /// The player's own OpenAI-compatible endpoint: <see cref="Url"/> is its base ("…/v1"),
    /// <see cref="Key"/> the player's key, <see cref="Model"/> the model that writes.
    /// </summary>
    public sealed class OwnKeyApi
    {
        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string Url { get; set; }
        public string Key { get; set; }
        public string Model { get; set; }

        /// <summary>True when the endpoint is on this machine (localhost or a loopback address).</summary>
        public bool IsLocal =>
            Uri.TryCreate((Url ?? "").Trim(), UriKind.Absolute, out var uri)
            && (uri.IsLoopback || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)));

        string Base => (Url ?? "").Trim().TrimEnd('/');

        /// <summary>
        /// Posts <paramref name="body"/> to /chat/completions and returns the first choice's text.
        /// <paramref name="quick"/> gives up after 20 s instead of 2 minutes.
        /// </summary>
        public async Task<string> ChatAsync(JsonValue body, CancellationToken cancel = default, bool quick = false)
        {
            var node = await Send(HttpMethod.Post, "/chat/completions", body, quick ? 20 : 120, cancel).ConfigureAwait(false);
            foreach (var choice in node["choices"]) return choice["message"]["content"].AsString("");
            return "";
        }

        /// <summary>The model ids the endpoint lists at /models.</summary>
        public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancel = default)
        {
            var node = await Send(HttpMethod.Get, "/models", null, 30, cancel).ConfigureAwait(false);
            var ids = new List<string>();
            foreach (var m in node["data"]) { var id = m["id"].AsString(null); if (!string.IsNullOrEmpty(id)) ids.Add(id); }
            return ids;
        }

        /// <summary>How many milliseconds one short answer takes.</summary>
        public async Task<long> TestAsync(CancellationToken cancel = default)
        {
            var watch = Stopwatch.StartNew();
            await ChatAsync(JsonValue.NewObject().Set("model", Model)
                .Set("messages", JsonValue.NewArray().Add(JsonValue.NewObject().Set("role", "user").Set("content", "Say hi.")))
                .Set("max_tokens", 5d), cancel, true).ConfigureAwait(false);
            return watch.ElapsedMilliseconds;
        }

        async Task<JsonValue> Send(HttpMethod method, string path, JsonValue body, int timeoutSeconds, CancellationToken cancel)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            using (var req = new HttpRequestMessage(method, Base + path))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                if (!string.IsNullOrWhiteSpace(Key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Key.Trim());
                if (body != null) req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

                HttpResponseMessage res;
                try { res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                { throw new AlritiaException("Your provider took too long to answer.", 0, "timeout"); }
                catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is UriFormatException)
                { throw new AlritiaException("Can't reach your provider: " + e.Message, 0, "network", e); }

                using (res)
                {
                    JsonValue.TryParse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), out var node);
                    node = node ?? JsonValue.Null;
                    if (res.IsSuccessStatusCode) return node;
                    var err = node["error"];
                    var message = err["message"].AsString(err.AsString(res.ReasonPhrase));
                    var status = (int)res.StatusCode;
                    // 401 and 403 are a key the provider refuses; 402, or OpenAI's
                    // insufficient_quota, a key with no credit left. Neither carries the status,
                    // which would read as Alritia's sign-in (401) or mushies (402).
                    if (status == 401 || status == 403)
                        throw new AlritiaException("Your API key was refused: " + message, 0, "own_key_rejected");
                    if (status == 402 || err["code"].AsString(null) == "insufficient_quota" || err["type"].AsString(null) == "insufficient_quota")
                        throw new AlritiaException("Your API key has no credit left: " + message, 0, "own_key_no_credit");
                    throw new AlritiaException(message, status, err["code"].AsString(null));
                }
            }
        }
    }
}
