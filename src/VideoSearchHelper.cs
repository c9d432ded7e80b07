/*
 * Defines the data shapes returned by a JSON video catalog service and a static client that
 * fetches categories, search results, details and stream lists from it. Each public request hands
 * GetJson a parse function; GetJson runs the GET and the parse on a thread-pool task and queues
 * the success or error callback. Thumbnail downloads queue their bytes the same way, so nothing
 * touches Unity until ProcessPendingTextures drains both queues on the main thread. Thumbnails are
 * kept in a memory cache, a failed set and an optional disk cache named by URL hash, and a URL is
 * fetched only once while its download is outstanding.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using UnityEngine;

namespace DradeNor
{
    /// <summary>
    /// ParseItem fills every field, and none is null, because Str turns a missing key into an empty
    /// string.
    /// </summary>
    public class VideoSearchResult
    {
        public string Id;
        public string Title;
        public string Thumbnail;
        public string Year;
        public string ContentType; // "movie" or "series"
        public string Description;
        public string Views;
        public string DurationFormatted;
        public string Uploader;
    }

    /// <summary>
    /// One stream entry from the catalog; PlayStream looks only at DirectUrl.
    /// </summary>
    public class TorrentOption
    {
        public string Hash;
        public string DirectUrl;
        public bool HasDirectUrl => !string.IsNullOrEmpty(DirectUrl);
        public string Quality;
        public string Source;
        public string Size;
        /// <summary>
        /// 0 when the entry has no seeders value.
        /// </summary>
        public int Seeders;
    }

    public class ContentCategory
    {
        public string Name;
        public List<VideoSearchResult> Items = new List<VideoSearchResult>();
    }

    public class CastMember
    {
        public string Name;
        public string Character;
        public string ProfileUrl;
    }

    public class TMDBDetails
    {
        public string Title;
        public string Overview;
        public double VoteAverage;
        public List<string> Genres = new List<string>();
        public string ReleaseDate;
        /// <summary>
        /// Stays null when the response has no runtime.
        /// </summary>
        public int? Runtime;
        public List<CastMember> Cast = new List<CastMember>();
    }

    public class StreamPlayInfo
    {
        public string DirectUrl;
    }

    /// <summary>
    /// Client of the video catalog behind the projector's Browse page. Requests run off the main
    /// thread; every callback is queued and runs on the main thread in ProcessPendingTextures,
    /// which also turns downloaded thumbnail bytes into textures.
    /// </summary>
    public static class VideoSearchHelper
    {
        /// <summary>
        /// Service root, read once from an environment variable when the type initializes, with a
        /// built-in default.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("DRADENOR_VIDEO_URL") ?? "http://127.0.0.1:8787/video";
        /// <summary>
        /// One client shared by every request; a request running past 20 seconds throws, and the
        /// catch in GetJson or RequestThumbnail turns that into an error or a failed thumbnail.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Hand-off queues filled by background tasks and emptied only in ProcessPendingTextures on
        /// the main thread.
        /// </summary>
        private static readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();
        private static readonly ConcurrentQueue<(string url, byte[] data)> _downloadedThumbnails = new ConcurrentQueue<(string url, byte[] data)>();

        // Touched only on the main thread.
        private static readonly Dictionary<string, Texture2D> _thumbnailCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// URLs whose download or decode failed; RequestThumbnail does not fetch them again.
        /// </summary>
        private static readonly HashSet<string> _failedThumbnails = new HashSet<string>();
        /// <summary>
        /// URLs with a download in flight, added in RequestThumbnail and removed when their bytes
        /// are dequeued.
        /// </summary>
        private static readonly HashSet<string> _requestedThumbnails = new HashSet<string>();
        /// <summary>
        /// Callbacks waiting for a URL, each list run once and then dropped when that URL is
        /// processed.
        /// </summary>
        private static readonly Dictionary<string, List<(Action<Texture2D> onLoaded, Action onFailed)>> _thumbnailCallbacks = new Dictionary<string, List<(Action<Texture2D> onLoaded, Action onFailed)>>();

        /// <summary>
        /// Null until InitializeDiskCache runs; while null, downloads skip the disk entirely.
        /// </summary>
        private static string _diskCacheDir;

        /// <summary>
        /// Thumbnails are kept under the user's Projector folder, so a title seen once loads from
        /// disk the next time.
        /// </summary>
        public static void InitializeDiskCache(string userDir)
        {
            _diskCacheDir = Path.Combine(userDir, "Projector", "ThumbnailCache");
            // CreateDirectory also makes missing parent folders and does nothing when the folder
            // exists.
            Directory.CreateDirectory(_diskCacheDir);
        }

        public static void GetCategorizedContent(Action<List<ContentCategory>> onSuccess, Action<string> onError)
        {
            // Expects a categories array whose entries have a name and an items array; a missing
            // array throws inside the parse, and the throw reaches onError as its message.
            GetJson(BaseUrl + "/categories", json =>
            {
                var categories = new List<ContentCategory>();
                foreach (var c in json["categories"].AsArray())
                {
                    var category = new ContentCategory { Name = Str(c, "name") };
                    foreach (var item in c["items"].AsArray()) category.Items.Add(ParseItem(item));
                    categories.Add(category);
                }
                return categories;
            }, onSuccess, onError);
        }

        public static void Search(string query, Action<List<VideoSearchResult>> onSuccess, Action<string> onError)
        {
            // The query is percent-escaped, so spaces and ampersands stay inside the q parameter.
            GetJson(BaseUrl + "/search?q=" + Uri.EscapeDataString(query), json =>
            {
                var results = new List<VideoSearchResult>();
                foreach (var item in json["results"].AsArray()) results.Add(ParseItem(item));
                return results;
            }, onSuccess, onError);
        }

        public static void GetTMDBDetails(string id, string contentType, Action<TMDBDetails> onSuccess, Action<string> onError)
        {
            // A null contentType is sent as movie.
            GetJson(BaseUrl + "/details?id=" + Uri.EscapeDataString(id) + "&type=" + Uri.EscapeDataString(contentType ?? "movie"), json =>
            {
                var details = new TMDBDetails
                {
                    Title = Str(json, "title"),
                    Overview = Str(json, "overview"),
                    VoteAverage = json["vote_average"]?.GetValue<double>() ?? 0,
                    ReleaseDate = Str(json, "release_date"),
                    Runtime = json["runtime"]?.GetValue<int>()
                };
                // Each genre entry's ToString is used as is.
                foreach (var g in json["genres"].AsArray()) details.Genres.Add(g.ToString());
                foreach (var c in json["cast"].AsArray())
                    details.Cast.Add(new CastMember { Name = Str(c, "name"), Character = Str(c, "character"), ProfileUrl = Str(c, "profile_url") });
                return details;
            }, onSuccess, onError);
        }

        public static void GetTorrentOptions(string id, string contentType, Action<List<TorrentOption>> onSuccess, Action<string> onError)
        {
            GetJson(BaseUrl + "/streams?id=" + Uri.EscapeDataString(id) + "&type=" + Uri.EscapeDataString(contentType ?? "movie"), json =>
            {
                var options = new List<TorrentOption>();
                foreach (var s in json["streams"].AsArray())
                {
                    options.Add(new TorrentOption
                    {
                        Hash = Str(s, "hash"),
                        DirectUrl = Str(s, "direct_url"),
                        Quality = Str(s, "quality"),
                        Source = Str(s, "source"),
                        Size = Str(s, "size"),
                        Seeders = s["seeders"]?.GetValue<int>() ?? 0
                    });
                }
                return options;
            }, onSuccess, onError);
        }

        /// <summary>
        /// The catalog gives playable URLs directly; a stream without one cannot be played.
        /// </summary>
        public static void PlayStream(TorrentOption option, Action<StreamPlayInfo> onReady, Action<string> onError)
        {
            // Runs the callback at once on the calling thread, not through the main-thread queue.
            if (option.HasDirectUrl) onReady?.Invoke(new StreamPlayInfo { DirectUrl = option.DirectUrl });
            else onError?.Invoke("This stream has no direct URL");
        }

        /// <summary>
        /// Starts a download unless the thumbnail is cached, failed or already on its way. The
        /// result is picked up with GetCachedThumbnail or IsThumbnailFailed.
        /// </summary>
        public static void RequestThumbnail(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // HashSet.Add returns false when the URL is already in flight, so checking and marking
            // it take one step.
            if (_thumbnailCache.ContainsKey(url) || _failedThumbnails.Contains(url) || !_requestedThumbnails.Add(url)) return;

            // The cache folder is read here on the calling thread and captured, so the task sees
            // the value from the moment of the request.
            string cacheDir = _diskCacheDir;
            Task.Run(async () =>
            {
                byte[] data = null;
                try
                {
                    string cachePath = cacheDir != null ? Path.Combine(cacheDir, CacheName(url)) : null;
                    // A disk hit skips the network, and a fresh download is written to disk before
                    // it is queued.
                    if (cachePath != null && File.Exists(cachePath))
                    {
                        data = File.ReadAllBytes(cachePath);
                    }
                    else
                    {
                        data = await Http.GetByteArrayAsync(url);
                        if (cachePath != null) File.WriteAllBytes(cachePath, data);
                    }
                }
                catch
                {
                    // A failed download is reported through IsThumbnailFailed.
                    data = null;
                }
                // Queued after success and failure alike, so ProcessPendingTextures always clears
                // the in-flight mark and settles the URL.
                _downloadedThumbnails.Enqueue((url, data));
            });
        }

        public static void LoadThumbnail(string url, Action<Texture2D> onLoaded, Action onFailed)
        {
            // Answers at once from the cache or the failed set; otherwise the callbacks wait in
            // _thumbnailCallbacks until ProcessPendingTextures handles the URL.
            if (_thumbnailCache.TryGetValue(url, out var cached)) { onLoaded?.Invoke(cached); return; }
            if (_failedThumbnails.Contains(url)) { onFailed?.Invoke(); return; }

            if (!_thumbnailCallbacks.TryGetValue(url, out var list))
            {
                list = new List<(Action<Texture2D> onLoaded, Action onFailed)>();
                _thumbnailCallbacks[url] = list;
            }
            list.Add((onLoaded, onFailed));
            // A second caller for the same URL only joins the list, because RequestThumbnail
            // returns early for a URL already in flight.
            RequestThumbnail(url);
        }

        public static Texture2D GetCachedThumbnail(string url)
        {
            // Null or empty URLs have no cached texture.
            if (string.IsNullOrEmpty(url)) return null;
            return _thumbnailCache.TryGetValue(url, out var tex) ? tex : null;
        }

        public static bool IsThumbnailFailed(string url)
        {
            return !string.IsNullOrEmpty(url) && _failedThumbnails.Contains(url);
        }

        /// <summary>
        /// Main-thread pump, called every frame: makes textures from downloaded bytes (Unity
        /// objects can only be made here), then runs the queued request callbacks.
        /// </summary>
        public static void ProcessPendingTextures()
        {
            while (_downloadedThumbnails.TryDequeue(out var item))
            {
                _requestedThumbnails.Remove(item.url);
                Texture2D tex = null;
                if (item.data != null && item.data.Length > 0)
                {
                    // LoadImage replaces the texture's size with the decoded image's and returns
                    // false for bytes it cannot decode.
                    tex = new Texture2D(2, 2);
                    if (!tex.LoadImage(item.data)) tex = null;
                }

                // Missing, empty or undecodable data marks the URL failed.
                if (tex != null) _thumbnailCache[item.url] = tex;
                else _failedThumbnails.Add(item.url);

                if (_thumbnailCallbacks.TryGetValue(item.url, out var callbacks))
                {
                    // Removed before the callbacks run; by then the cache or the failed set
                    // answers any repeat request directly.
                    _thumbnailCallbacks.Remove(item.url);
                    foreach (var (onLoaded, onFailed) in callbacks)
                    {
                        // Each callback has its own try, so one that throws does not stop the
                        // rest.
                        try
                        {
                            if (tex != null) onLoaded?.Invoke(tex);
                            else onFailed?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            DabLogger.Minor(DabLogger.LogModule.UI, "[VideoSearch] Thumbnail callback error: " + ex.Message);
                        }
                    }
                }
            }

            // Request callbacks run after the thumbnails, in the order their tasks queued them.
            while (_mainThreadActions.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "[VideoSearch] Callback error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// GETs a catalog route and parses its JSON off the main thread. A failed request, an
        /// HTTP error or "success": false all reach onError with the best message available.
        /// </summary>
        private static void GetJson<T>(string url, Func<JsonNode, T> parse, Action<T> onSuccess, Action<string> onError)
        {
            Task.Run(async () =>
            {
                try
                {
                    using (var response = await Http.GetAsync(url))
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        // JsonNode.Parse throws on a body that is not JSON, such as an HTML error
                        // page, and the catch turns that into onError with the parser's message.
                        var json = JsonNode.Parse(body);
                        // Success needs both a 2xx status and a success field equal to true, so a
                        // missing field counts as failure; a 200 reply of
                        // {"success":false,"error":"Not found"} reaches onError as "Not found".
                        if (!response.IsSuccessStatusCode || json?["success"]?.GetValue<bool>() != true)
                        {
                            // Without an error field the message is only the status code, for
                            // example "HTTP 503".
                            string error = json?["error"]?.ToString() ?? ("HTTP " + (int)response.StatusCode);
                            _mainThreadActions.Enqueue(() => onError?.Invoke(error));
                            return;
                        }
                        // The parse runs on the worker thread, so parse functions must not touch
                        // Unity objects; any exception they throw goes to the catch and becomes
                        // onError.
                        T result = parse(json);
                        _mainThreadActions.Enqueue(() => onSuccess?.Invoke(result));
                    }
                }
                catch (Exception ex)
                {
                    string error = ex.Message;
                    _mainThreadActions.Enqueue(() => onError?.Invoke(error));
                }
            });
        }

        /// <summary>
        /// Maps one catalog item to a VideoSearchResult, shared by the category and search parsers.
        /// </summary>
        private static VideoSearchResult ParseItem(JsonNode n)
        {
            return new VideoSearchResult
            {
                Id = Str(n, "id"),
                Title = Str(n, "title"),
                Thumbnail = Str(n, "thumbnail"),
                Year = Str(n, "year"),
                ContentType = Str(n, "content_type"),
                Description = Str(n, "description"),
                Views = Str(n, "views"),
                DurationFormatted = Str(n, "duration_formatted"),
                Uploader = Str(n, "uploader")
            };
        }

        /// <summary>
        /// A missing key reads as "", so the UI's Length and Substring calls never meet null.
        /// </summary>
        private static string Str(JsonNode n, string key) => n?[key]?.ToString() ?? "";

        /// <summary>
        /// Names a disk file by the SHA-1 of the URL's UTF-8 bytes: 40 uppercase hex digits plus
        /// .img, so every URL maps to a fixed-length name made only of hex digits.
        /// </summary>
        private static string CacheName(string url)
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                return BitConverter.ToString(hash).Replace("-", "") + ".img";
            }
        }
    }
}
