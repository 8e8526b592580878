/*
 * Renders a background layer made of an optional image, an optional looping video and an overlay
 * div, and drives the video through JavaScript after every render. Media URLs get a query value
 * computed from a hash of the path itself, so the same path always yields the same URL and a
 * different path yields a different one. A per-instance id created in the constructor tags the
 * rendered elements and is passed to every JavaScript call, so the script can find this instance's
 * video. After each render the component either asks the script to hide everything or applies the
 * current path, sound setting and volume, and disposal asks it to release the instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RenneNo.Components
{
    public class BackgroundMedia : ComponentBase, IAsyncDisposable
    {
        private IJSRuntime _jsRuntime;
        private readonly string _videoId;
        /// <summary>
        /// Set by the capture callback during render, so it points at a video element only when the
        /// video branch was rendered; the hide path never reads it.
        /// </summary>
        private ElementReference _videoElement;

        /// <summary>
        /// Blazor overwrites these defaults with any supplied parameters; empty paths render
        /// neither image nor video. The id uses the "N" format, 32 hex digits with no hyphens, so
        /// it fits inside element ids and data attributes.
        /// </summary>
        public BackgroundMedia(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
            _videoId = Guid.NewGuid().ToString("N");
            VideoPath = string.Empty;
            ImagePath = string.Empty;
            SoundsEnabled = true;
            MasterVolume = 0.5;
            ShowVideo = true;
        }

        [Parameter] public string VideoPath { get; set; }
        [Parameter] public string ImagePath { get; set; }
        [Parameter] public bool SoundsEnabled { get; set; }
        [Parameter] public double MasterVolume { get; set; }
        [Parameter] public bool ShowVideo { get; set; }

        /// <summary>
        /// Generates a cache-busted image URL to force image reload when the path changes
        /// </summary>
        private static string GetImageUrlWithCacheBuster(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                return string.Empty;
            }

            return AppendStableCacheBuster(imagePath);
        }

        /// <summary>
        /// Same empty-input rule as the image variant; both hand off to the shared appender.
        /// </summary>
        private static string GetVideoUrlWithCacheBuster(string videoPath)
        {
            if (string.IsNullOrEmpty(videoPath))
            {
                return string.Empty;
            }

            return AppendStableCacheBuster(videoPath);
        }

        private static string AppendStableCacheBuster(string url)
        {
            // Whitespace-only paths also come back empty here.
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            // A data URL is returned unchanged because a query string would corrupt its inline
            // payload. A URL that already carries "_v=" is also returned as is, so the marker is
            // never added twice.
            if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("_v="))
            {
                return url;
            }

            // For example, "bg.mp4" becomes "bg.mp4?_v=" followed by the hash, while "bg.mp4?x=1"
            // gets "&_v=" so its existing query is kept.
            var separator = url.Contains('?') ? "&" : "?";
            var cacheBuster = GetStableCacheBuster(url);

            return $"{url}{separator}_v={cacheBuster}";
        }

        private static string GetStableCacheBuster(string value)
        {
            // SHA-1 yields 20 bytes, which BitConverter renders as hyphen-separated uppercase
            // pairs. Stripping the hyphens and lowercasing leaves 40 hex characters that depend
            // only on the input string.
            using var sha1 = SHA1.Create();
            var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(value));
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // This runs after every render, not only the first, so each parameter change is pushed
            // to the script.
            if (!ShowVideo || string.IsNullOrEmpty(VideoPath))
            {
                try
                {
                    // Exceptions are swallowed so that a render before the script is available
                    // does not fail the component.
                    await _jsRuntime.InvokeVoidAsync("backgroundMedia.hideAll", _videoId);
                }
                catch
                {
                    // Ignore if JS not ready yet.
                }

                return;
            }

            try
            {
                // The script receives the raw VideoPath, not the hashed URL used in the markup.
                await _jsRuntime.InvokeVoidAsync("backgroundMedia.applyState",
                    _videoElement,
                    _videoId,
                    VideoPath,
                    SoundsEnabled,
                    MasterVolume);
            }
            catch
            {
                // Ignore if JS not ready yet.
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                await _jsRuntime.InvokeVoidAsync("backgroundMedia.dispose", _videoId);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so disposal never throws.
                Console.WriteLine($"[BackgroundMedia] Error disposing video: {ex.Message}");
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var videoClass = ShowVideo && !string.IsNullOrWhiteSpace(VideoPath) ? "has-video" : "";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"background-media {videoClass}");
            builder.AddAttribute(2, "data-background-video-id", _videoId);

            if (!string.IsNullOrEmpty(ImagePath))
            {
                builder.OpenElement(3, "img");
                builder.AddAttribute(4, "id", $"background-image-{_videoId}");
                builder.AddAttribute(5, "class", "background-image");
                builder.AddAttribute(6, "src", GetImageUrlWithCacheBuster(ImagePath));
                builder.AddAttribute(7, "alt", "");
                // The inline handler hides the image if it fails to load.
                builder.AddAttribute(8, "onerror", "this.style.display='none'");
                builder.AddAttribute(9, "style", "display: block;");
                // Keying on the path makes Blazor replace the img rather than patch it when the
                // path changes.
                builder.SetKey(ImagePath);
                builder.CloseElement();
            }

            if (ShowVideo && !string.IsNullOrEmpty(VideoPath))
            {
                var videoUrl = GetVideoUrlWithCacheBuster(VideoPath);

                builder.OpenElement(10, "video");
                builder.AddAttribute(11, "id", $"background-video-{_videoId}");
                builder.AddAttribute(12, "data-background-media", "true");
                builder.AddAttribute(13, "data-background-video-id", _videoId);
                builder.AddAttribute(14, "loop");
                builder.AddAttribute(15, "playsinline");
                builder.AddAttribute(16, "webkit-playsinline");
                builder.AddAttribute(17, "class", "background-video");
                builder.AddAttribute(18, "preload", "auto");
                // Blazor emits a true bool as a bare attribute and omits false, so muted is
                // present only when sounds are disabled.
                builder.AddAttribute(19, "muted", !SoundsEnabled);
                // Keying on the URL makes Blazor recreate the video element when the path changes,
                // so the new source loads instead of only the child's src changing.
                builder.SetKey(videoUrl);
                // The reference is captured during rendering, so OnAfterRenderAsync can pass it to
                // the script.
                builder.AddElementReferenceCapture(20, element => _videoElement = element);

                builder.OpenElement(21, "source");
                builder.AddAttribute(22, "src", videoUrl);
                builder.AddAttribute(23, "type", "video/mp4");
                builder.CloseElement();

                builder.AddMarkupContent(24, "\r\n            Your browser does not support the video tag.\r\n        ");
                builder.CloseElement();
            }

            // The overlay is always added last, after the image and video in document order.
            builder.AddMarkupContent(25, "<div class=\"background-overlay\"></div>");
            builder.CloseElement();
        }
    }
}
