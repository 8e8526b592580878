// Globals that the Blazor components call through IJSRuntime.

window.backgroundMedia = (function () {
    // videoId -> the <video> element last handed to applyState.
    const videos = new Map();
    // Set while a game runs, so re-renders do not start the videos again.
    let paused = false;

    function stop(video) {
        if (video) {
            video.pause();
        }
    }

    function play(video) {
        const result = video.play();
        if (result) {
            // Rejected when the source cannot load or autoplay is refused; nothing to do then.
            result.catch(() => { });
        }
    }

    return {
        // Called after every render while the video shows: sets sound and volume, and starts the
        // video only when it is not already playing.
        applyState: function (videoElement, videoId, videoPath, soundsEnabled, masterVolume) {
            if (!videoElement) {
                return;
            }

            const previous = videos.get(videoId);
            if (previous && previous !== videoElement) {
                stop(previous);
            }
            videos.set(videoId, videoElement);

            videoElement.muted = !soundsEnabled;
            videoElement.volume = Math.min(1, Math.max(0, Number(masterVolume) || 0));
            videoElement.style.display = '';

            if (!paused && videoElement.paused) {
                play(videoElement);
            }
        },

        hideAll: function (videoId) {
            stop(videos.get(videoId));
            videos.delete(videoId);
            document.querySelectorAll('video[data-background-video-id="' + videoId + '"]').forEach(video => {
                video.pause();
                video.style.display = 'none';
            });
        },

        dispose: function (videoId) {
            stop(videos.get(videoId));
            videos.delete(videoId);
        },

        pauseAll: function () {
            paused = true;
            document.querySelectorAll('video[data-background-media]').forEach(video => video.pause());
        },

        resumeAll: function () {
            paused = false;
            videos.forEach(video => {
                if (video.isConnected && video.paused) {
                    play(video);
                }
            });
        }
    };
})();

window.downloadUtils = {
    // Fetches the file and saves it under fileName. A URL on another origin that refuses the
    // fetch is opened in a new tab instead, so the launcher page itself never navigates away.
    downloadFile: async function (url, fileName) {
        const link = document.createElement('a');
        link.download = fileName;
        let objectUrl = null;
        try {
            const response = await fetch(url);
            if (!response.ok) {
                throw new Error('HTTP ' + response.status);
            }
            objectUrl = URL.createObjectURL(await response.blob());
            link.href = objectUrl;
        } catch {
            link.href = url;
            link.target = '_blank';
            link.rel = 'noopener';
        }
        document.body.appendChild(link);
        link.click();
        link.remove();
        if (objectUrl) {
            setTimeout(() => URL.revokeObjectURL(objectUrl), 10000);
        }
    }
};

window.scrollUtils = {
    blurActiveElement: function () {
        if (document.activeElement && document.activeElement.blur) {
            document.activeElement.blur();
        }
    },

    scrollToBottom: function (element) {
        if (element) {
            element.scrollTop = element.scrollHeight;
        }
    },

    // Read by PolicyAcceptanceModal: Accept is enabled once the box is scrolled to its end, or
    // when its text fits without scrolling. The slack of 2px covers fractional scroll positions.
    getPolicyState: function (element) {
        if (!element) {
            return null;
        }
        const hasOverflow = element.scrollHeight > element.clientHeight + 1;
        const atBottom = element.scrollTop + element.clientHeight >= element.scrollHeight - 2;
        return { atBottom: atBottom, hasOverflow: hasOverflow };
    }
};
