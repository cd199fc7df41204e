/*
 * Supplies image sources for games and an app logo, caching each result in memory by game id. Get
 * answers at once from memory or from a packaged asset; otherwise it starts at most one background
 * fetch per id and returns null. The fetch reads a disk cache file, an inline data URI or a
 * downloaded file, then decodes it. It posts the result back and calls Svc.Invalidate so callers
 * can ask again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dordetix.App
{
    internal static class Art
    {
        /// <summary>
        /// Null entries are stored too, so a game with no image or a failed fetch is not fetched
        /// again on later Get calls.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Memory = new Dictionary<string, ImageSource>();
        private static readonly HashSet<string> Loading = new HashSet<string>();
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private static ImageSource _logo;
        public static ImageSource Logo
        {
            get { return _logo ?? (_logo = Load(new Uri("pack://application:,,,/Assets/logo.png"), 256)); }
        }

        private static ImageSource Load(Uri uri, int width)
        {
            try
            {
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                b.UriSource = uri;
                // OnLoad reads the whole source during EndInit, and Freeze then lets the bitmap be
                // used from other threads.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.DecodePixelWidth = width;
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        private static ImageSource Decode(byte[] bytes)
        {
            try
            {
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                b.StreamSource = new MemoryStream(bytes);
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.DecodePixelWidth = 1600;
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        public static ImageSource Get(LorvaZo.Game game)
        {
            ImageSource hit;
            if (Memory.TryGetValue(game.Id, out hit)) return hit;
            // Las incluidas viven empaquetadas; responden al instante, sin red.
            ImageSource packaged = Load(new Uri("pack://application:,,,/Assets/Games/" + game.Id + ".jpg"), 1600);
            if (packaged != null) { Memory[game.Id] = packaged; return packaged; }
            // An empty Image string is cached as null, so no fetch is ever started for it.
            if (game.Image.Length == 0) { Memory[game.Id] = null; return null; }
            if (Loading.Add(game.Id)) _ = FetchAsync(game);
            return null;
        }

        private static async Task FetchAsync(LorvaZo.Game game)
        {
            ImageSource result = null;
            try
            {
                // The name joins the id with the first 12 characters of Text.Sha256Hex of the
                // Image string, so a changed Image value maps to a different file.
                string file = Path.Combine(AppPaths.ImageCacheDir, game.Id + "-" + Text.Sha256Hex(game.Image).Substring(0, 12) + ".img");
                byte[] bytes = null;
                if (File.Exists(file)) bytes = File.ReadAllBytes(file);
                else if (game.Image.StartsWith("data:image/", StringComparison.Ordinal))
                {
                    int comma = game.Image.IndexOf(',');
                    // Only the base64 text after the first comma is decoded; strings of 4 MiB
                    // characters or more leave bytes null.
                    if (comma > 0 && game.Image.Length < 4 * 1024 * 1024) bytes = Convert.FromBase64String(game.Image.Substring(comma + 1));
                }
                else
                {
                    // A relative path is joined with one slash, so "/img/a.jpg" becomes BaseUrl +
                    // "/img/a.jpg".
                    string url = game.Image.StartsWith("http", StringComparison.Ordinal) ? game.Image : Svc.Hub.BaseUrl + "/" + game.Image.TrimStart('/');
                    if (LorvaZo.Catalog.IsTrustedUrl(url))
                    {
                        using (HttpResponseMessage res = await Http.GetAsync(url).ConfigureAwait(false))
                        {
                            // A missing Content-Length counts as 0, so such responses pass the 12
                            // MiB check.
                            if (res.IsSuccessStatusCode && res.Content.Headers.ContentLength.GetValueOrDefault() < 12L * 1024 * 1024)
                                bytes = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        }
                    }
                }
                if (bytes != null && bytes.Length > 0)
                {
                    result = Decode(bytes);
                    // Only bytes that decoded are written to disk, and write errors are ignored.
                    if (result != null && !File.Exists(file)) { try { File.WriteAllBytes(file, bytes); } catch { } }
                }
            }
            catch (Exception e) { Log.Warn("Imagen de " + game.Id + ": " + e.Message); }
            // This runs after an exception too, so Loading is cleared and a null result is stored.
            Ui.Post(delegate { Memory[game.Id] = result; Loading.Remove(game.Id); Svc.Invalidate(); });
        }
    }
}
