/*
 * Decides whether a newer launcher build exists on the server and, when asked, downloads and runs
 * its installer. A check asks the API for the launcher's metadata, then fetches that build and
 * compares it with the running build. On the first check it matches version strings and keeps the
 * server build id, and later checks compare ids only. Initialize does one check, then subscribes
 * to session and game state. Polling runs only while the user is signed in and no game is running.
 * Progress and results reach callers only through the events, which may fire from a thread-pool
 * thread.
 */
using System.Reflection;
using Microsoft.AspNetCore.WebUtilities;
using ZaltatecGames.ClientModels;
using RenneNo.Models;
using RenneNo.Services.States;
using RenneNo.Utils;

namespace RenneNo.Services;

/// <summary>
/// Provides functionality for retrieving, downloading, parsing, and installing new versions of the launcher.
/// </summary>
public class LauncherUpdateService : ILauncherUpdateService
{
    private readonly IApiClient _apiClient;
    private readonly ISessionService _sessionService;
    private readonly IGameLauncherService _launcherService;
    private readonly ILauncherInstallService _installService;
    /// <summary>
    /// Computed once from the assembly's informational version and used only in the initialization
    /// log line.
    /// </summary>
    private readonly string _buildType;

    /// <summary>
    /// Non-null exactly while the polling loop is running, so StartPollingForUpdates and
    /// StopPollingForUpdates both use it as the "is polling" flag.
    /// </summary>
    private CancellationTokenSource? _updateCts;
    private const int UpdateCheckIntervalMinutes = 60;
    private LauncherVersionInfo? _updateVersionInfo;
    /// <summary>
    /// Stamped at the start of every check, including failed ones; the polling loop reads it to
    /// work out how long to sleep.
    /// </summary>
    private DateTime? _lastCheckTime;
    /// <summary>
    /// Set only after the first check and the event subscriptions have finished.
    /// </summary>
    private bool _initialized;
    
    /// <summary>
    /// Event triggered when an update is available.
    /// </summary>
    public event EventHandler<LauncherVersionInfo>? UpdateAvailable;
    
    /// <summary>
    /// Event triggered when the download progress changes.
    /// </summary>
    public event EventHandler<double>? DownloadProgressChanged;

    /// <summary>
    /// Event triggered when the update state changes.
    /// </summary>
    public event EventHandler<ILauncherUpdateService.Status>? StatusChanged;

    /// <summary>
    /// Event triggered when the UI should be shown.
    /// </summary>
    public event Action<string>? ShowUpdateUI;


    /// <summary>
    /// Gets the current version of the launcher.
    /// </summary>
    public Version CurrentVersion { get; }
    
    /// <summary>
    /// Gets the current build identifier of the launcher.
    /// </summary>
    public long CurrentBuildId { get; private set; }
    
    /// <summary>
    /// Gets the current version string of the launcher.
    /// </summary>
    public string CurrentVersionString { get; }

    /// <summary>
    /// Gets the version information of the available update.
    /// </summary>
    public LauncherVersionInfo? UpdateVersionInfo => _updateVersionInfo;
    
    /// <summary>
    /// Only forwards the id to ShowUpdateUI subscribers; with none attached, nothing happens.
    /// </summary>
    public void RequestShowUpdateUI(string sourceId) => ShowUpdateUI?.Invoke(sourceId);
    
    /// <summary>
    /// Initializes a new instance of the <see cref="LauncherUpdateService"/> class.
    /// </summary>
    public LauncherUpdateService(IApiClient apiClient, ISessionService sessionService, IGameLauncherService launcherService, ILauncherInstallService installService)
    {
        _apiClient = apiClient;
        _sessionService = sessionService;
        _launcherService = launcherService;
        _installService = installService;

        // CurrentBuildId is not set here, so it starts at 0 and the first check takes the
        // version-matching path.
        var build = LauncherBuildInfoProvider.GetCurrent();
        CurrentVersion = build.Version;
        CurrentVersionString = build.VersionString;
        _buildType = GetBuildType();
    }

    /// <summary>
    /// Initializes the service and begins version checking.
    /// </summary>
    public async Task Initialize()
    {
        // Skips repeat calls so the event handlers are not subscribed twice.
        if (_initialized)
        {
            return;
        }
        
        var cts = new CancellationTokenSource();
        // This token is never cancelled, so the startup check always runs to the end. It also
        // stamps _lastCheckTime, so a poll started right afterwards sleeps almost a full interval
        // instead of checking again.
        await CheckForUpdateAsync(cts.Token);
        Console.WriteLine($"[{nameof(LauncherUpdateService)}] Initialized - Version: {CurrentVersion}, VersionString: {CurrentVersionString}, BuildType: {_buildType}");
        // Start polling and subscribe to launcher state
        _launcherService.GameStateChanged += OnGameStateChanged;
        _sessionService.StateChanged += OnSessionServiceStateChanged;
        // The state events only report later changes, so the current session and game state are
        // evaluated once here to start polling if it already applies.
        EvaluateUpdateConditions();

        _initialized = true;
    }

    /// <summary>
    /// Starts a periodic update loop that checks for new versions.
    /// </summary>
    private void StartPollingForUpdates()
    {
        // Polling is already running; a second loop would double the API calls.
        if (_updateCts != null)
        {
            return;
        }
        
        Console.WriteLine($"[{nameof(LauncherUpdateService)}] Starting update polling with interval of {UpdateCheckIntervalMinutes} minutes");
        _updateCts = new CancellationTokenSource();
        var token = _updateCts.Token;

        // The loop runs in the background and is not awaited. Its task ends only through
        // cancellation, because CheckForUpdateAsync absorbs every other exception.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Sleeps only for what is left of the interval. For example, a check 10
                    // minutes ago with a 60-minute interval gives a 50-minute delay. When 60
                    // minutes or more have passed, it checks again at once.
                    if (_lastCheckTime.HasValue)
                    {
                        TimeSpan interval = TimeSpan.FromMinutes(UpdateCheckIntervalMinutes);
                        TimeSpan sinceLastCheck = DateTime.UtcNow - _lastCheckTime.Value;
                        
                        if(sinceLastCheck < interval)
                        {
                            await Task.Delay(interval - sinceLastCheck, token);
                        }
                    }
                    
                    // Stamps _lastCheckTime again, so the next pass sleeps close to the full
                    // interval.
                    await CheckForUpdateAsync(token);
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine($"[{nameof(LauncherUpdateService)}] Update polling cancelled");
            }
        }, token);
    }

    /// <summary>
    /// Stops the periodic update loop.
    /// </summary>
    private void StopPollingForUpdates()
    {
        if (_updateCts == null)
        {
            return;
        }
        
        // Cancelling wakes the pending Task.Delay with an OperationCanceledException, which ends
        // the loop. Clearing the field afterwards lets a later StartPollingForUpdates create a
        // fresh source.
        _updateCts.Cancel();
        _updateCts.Dispose();
        _updateCts = null;
        Console.WriteLine($"[{nameof(LauncherUpdateService)}] Stopped periodic update loop");
    }
    
    private void OnSessionServiceStateChanged(SessionState state) => EvaluateUpdateConditions();
    private void OnGameStateChanged(object? sender, GameState state) => EvaluateUpdateConditions();

    /// <summary>
    /// Called at startup and on every session or game state change. Polling continues only while
    /// signed in and no game is running; any other state stops it.
    /// </summary>
    private void EvaluateUpdateConditions()
    {
        if (_sessionService.IsAuthenticated && !_launcherService.IsGameRunning)
        {
            StartPollingForUpdates();
        }
        else
        {
            StopPollingForUpdates();
        }
    }
    
    private async Task CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        Console.WriteLine($"[{nameof(LauncherUpdateService)}] Checking for update");

        try
        {
            // Each check always ends in one further status: Error, UpToDate, Cancelled, or no
            // further status after UpdateAvailable is raised.
            StatusChanged?.Invoke(this, ILauncherUpdateService.Status.CheckingForUpdate);
            // Set before the calls, so a failed check also waits out the interval.
            _lastCheckTime = DateTime.UtcNow;

            // Get the launcher metadata directly from the API
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] Checking for launcher update (version: {CurrentVersionString}, build id: {CurrentBuildId})");

            GameMetadata? launcherMetadata = await _apiClient.GetLauncherMetadataAsync();
            // The API calls take no token, so cancellation is checked after each call; a poll
            // stopped mid-call drops the result instead of reporting it.
            cancellationToken.ThrowIfCancellationRequested();

            if (launcherMetadata == null)
            {
                PathHelper.Log("[LauncherUpdateService] Failed to get Launcher metadata");
                StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Error);
                return;
            }

            // Metadata of any other entity type is treated as an error, so a game build is never
            // offered as a launcher update.
            if (launcherMetadata.EntityType != GameEntityType.Launcher)
            {
                PathHelper.Log($"[LauncherUpdateService] Launcher endpoint returned non-launcher metadata: GameId={launcherMetadata.GameId}, Name={launcherMetadata.Name}, EntityType={launcherMetadata.EntityType}, Library={launcherMetadata.Library}");
                StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Error);
                return;
            }

            var serverBuildId = launcherMetadata.BuildId;
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] ✅ Launcher metadata found: GameId={launcherMetadata.GameId}, Name={launcherMetadata.Name}, BuildId={serverBuildId}");

            // Get the build information using the build ID from metadata
            GameBuild? buildInfo = await _apiClient.GetBuildByIdAsync(serverBuildId);
            cancellationToken.ThrowIfCancellationRequested();

            if (buildInfo == null)
            {
                PathHelper.Log("[LauncherUpdateService] Failed to parse build info");
                StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Error);
                return;
            }

            var serverVersion = buildInfo.BuildVersion;
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] Server build: {serverVersion} (ID: {buildInfo.Id})");

            // Compare versions
            var currentBuildId = CurrentBuildId;
            bool needsUpdate;

            // Once a build id is known, any difference counts as an update, whether the server id
            // is higher or lower.
            if (currentBuildId > 0)
            {
                // Fast path: strict BuildId comparison.
                needsUpdate = currentBuildId != serverBuildId;
                Console.WriteLine($"[{nameof(LauncherUpdateService)}] BuildId comparison: Local={currentBuildId} vs Server={serverBuildId} => needsUpdate={needsUpdate}");
            }
            else
            {
                // First run: resolve corresponding server BuildId using VERSION alias matching.
                var versionsMatch = DoVersionsMatch(CurrentVersionString, serverVersion);
                Console.WriteLine($"[{nameof(LauncherUpdateService)}] First run - resolving BuildId from version. Local='{CurrentVersionString}' vs Server='{serverVersion}' => match={versionsMatch}");

                if (versionsMatch)
                {
                    // Kept in memory only, so every later check in this process takes the build-id
                    // path.
                    CurrentBuildId = serverBuildId;
                    needsUpdate = false;
                    Console.WriteLine($"[{nameof(LauncherUpdateService)}] ✅ Resolved and saved server BuildId: {serverBuildId}");
                }
                else
                {
                    // No alias match -> treat as out-of-date and let installer put us in sync.
                    needsUpdate = true;
                }
            }

            // Log update decision
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] Current: version={CurrentVersionString}, buildId={currentBuildId}");
            // The "Current" line above prints the id captured before this check, so on a first-run
            // match it still shows 0.
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] Server: version={serverVersion}, buildId={serverBuildId}");
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] Update decision: needsUpdate={needsUpdate}");

            // Check if we need to update
            if (!needsUpdate)
            {
                // Reports the resolved id, which after a first-run match is the server's id.
                Console.WriteLine($"[{nameof(LauncherUpdateService)}] ✅ Launcher is up to date (version: {CurrentVersionString}, BuildId: {CurrentBuildId})");
                StatusChanged?.Invoke(this, ILauncherUpdateService.Status.UpToDate);
                return;
            }

            PathHelper.Log($"[{nameof(LauncherUpdateService)}] ⚠️ Update available! Local: {CurrentVersionString} (BuildId: {currentBuildId}), Server: {serverVersion} (BuildId: {serverBuildId})");

            // Map building info to launcher version info
            _updateVersionInfo = MapBuildToVersionInfo(buildInfo);
            // Stored before the event so that UpdateVersionInfo already returns the new build when
            // handlers run.
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] Mapped version info: Version={_updateVersionInfo.Version.Long}, DownloadUrl={_updateVersionInfo.DownloadUrl}");

            // The launcher is not downloaded here; handlers must call DownloadUpdateAsync and then
            // InstallUpdateAsync.
            UpdateAvailable?.Invoke(this, _updateVersionInfo);
            Console.WriteLine($"[{nameof(LauncherUpdateService)}] ✅ UpdateAvailable event raised successfully");
        }
        catch (OperationCanceledException)
        {
            // Propagate cancellation so polling loop can exit cleanly
            StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Cancelled);
            // Rethrowing lets the polling loop's catch end the loop. Callers still see the
            // Cancelled status first.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including a malformed build URL in MapBuildToVersionInfo, becomes
            // an Error status. The method returns normally, so polling continues.
            PathHelper.Log($"[LauncherUpdateService] Error checking for updates: {ex.Message}");
            StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Error);
        }
    }

    /// <summary>
    /// Compares two versions that may be formatted differently
    /// </summary>
    private static bool DoVersionsMatch(string localVersion, string serverVersion)
    {
        // Normalize both versions
        var normalizedLocal = NormalizeVersionString(localVersion);
        // Both sides are normalized first, so build metadata after '+' is compared as the fourth
        // version part.
        var normalizedServer = NormalizeVersionString(serverVersion);

        PathHelper.Log($"[LauncherUpdateService] Version comparison: '{normalizedLocal}' vs '{normalizedServer}'");

        // Simple string comparison if both are in exact same format
        if (string.Equals(normalizedLocal, normalizedServer, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Try parsing as Version objects and compare major.minor.build parts
        if (Version.TryParse(normalizedLocal, out var localVer) &&
            Version.TryParse(normalizedServer, out var serverVer))
        {
            // Compare major.minor.build, ignoring revision if either side doesn't define it
            var localBase = new Version(
                localVer.Major,
                localVer.Minor,
                Math.Max(0, localVer.Build),
                Math.Max(0, localVer.Revision));

            var serverBase = new Version(
                serverVer.Major,
                serverVer.Minor,
                Math.Max(0, serverVer.Build),
                Math.Max(0, serverVer.Revision));

            // Version equality compares all four parts.
            return localBase == serverBase;
        }

        // Reached when the strings differ and at least one side is not a parsable version, such as
        // "beta".
        return false;
    }

    /// <summary>
    /// Normalizes version strings to ensure consistent comparison
    /// </summary>
    private static string NormalizeVersionString(string version)
    {
        // Null or blank input is treated as version zero, so it can only match another zero
        // version.
        if (string.IsNullOrWhiteSpace(version))
        {
            return "0.0.0.0";
        }

        // Strip metadata from version (e.g., +r.33 or +d.5530)
        var plusIndex = version.IndexOf('+');
        // Requires '+' after at least one character; a string that starts with '+' is returned
        // unchanged.
        if (plusIndex > 0)
        {
            var baseVersion = version.Substring(0, plusIndex);
            var metadata = version.Substring(plusIndex + 1);
            
            // Parse metadata like "r.33" or "d.5530" and append BuildID as Revision
            if ((metadata.StartsWith("r.", StringComparison.OrdinalIgnoreCase) || 
                 metadata.StartsWith("d.", StringComparison.OrdinalIgnoreCase)) &&
                metadata.Length > 2)
            {
                // Drops the two-character "r." or "d." prefix, keeping only what follows.
                var buildIdStr = metadata.Substring(2);
                // Handle cases like "0.15.0.0+d.5570.5567" (pre-release channel where we need BuildID not TargetBuild)
                var dotIndex = buildIdStr.IndexOf('.');
                // Example: "5570.5567" keeps "5570"; a value without a dot is kept whole.
                var actualBuildIdStr = dotIndex > 0 ? buildIdStr.Substring(0, dotIndex) : buildIdStr;
                
                if (int.TryParse(actualBuildIdStr, out var buildId))
                {
                    // A four-part base has its revision replaced by the BuildID, so the result
                    // still parses as a Version.
                    var baseParts = baseVersion.Split('.');
                    if (baseParts.Length == 4)
                        return $"{string.Join('.', baseParts[..3])}.{actualBuildIdStr}";
                    return $"{baseVersion}.{actualBuildIdStr}";
                }
            }
            
            // Metadata with another prefix, or a non-numeric id, is dropped; for example
            // "1.2.3+abc" gives "1.2.3".
            return baseVersion;
        }

        // No metadata: the string is compared as given.
        return version;
    }

    /// <summary>
    /// Downloads an update from the specified URL.
    /// </summary>
    /// <param name="versionInfo">The version information for the update</param>
    /// <param name="sourceId">The source ID for tracking</param>
    /// <param name="progress">Optional progress reporter</param>
    /// <returns>The path to the downloaded installer</returns>
    public async Task<string> DownloadUpdateAsync(LauncherVersionInfo versionInfo, string sourceId, IProgress<double>? progress = null)
    {
        // Raised before the request starts. Completion is not reported as a status here, so
        // callers follow this with InstallUpdateAsync or handle errors themselves.
        StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Downloading);

		// Add UTM parameters for tracking
		var campaign = DebugUtils.IsDebug() ? "development" : CurrentVersionString;
		// Debug builds report "development" as the campaign; the tag is appended to the download
		// URL by QueryHelpers.AddQueryString.
		var utmParams = GetUtmParameters(campaign: campaign, content: sourceId);
		var modifiedDownloadUrl = QueryHelpers.AddQueryString(versionInfo.DownloadUrl, utmParams);

        // Progress<T> runs this callback through the synchronization context captured here, or on
        // the thread pool when there is none.
        var downloadProgress = new Progress<DownloadProgressInfo>(info =>
        {
            // Calculate download progress as percentage (0-100)
            var progressValue = info.Progress * 100.0;
            
            // Fire event directly for immediate UI updates
            try
            {
                // A throwing event handler is swallowed, so the optional reporter below still
                // receives the value. Example: a fraction of 0.25 is passed on as 25.
                DownloadProgressChanged?.Invoke(this, progressValue);
            }
            catch
            {
            }
            
            // Also provide the value to the progress reporter if one was given
            progress?.Report(progressValue);
        });

        // Use ILauncherInstallService to handle the download
        return await _installService.DownloadInstallerAsync(modifiedDownloadUrl, versionInfo.InstallerFileName, downloadProgress);
    }

    /// <summary>
    /// Gets UTM parameters for tracking launcher downloads.
    /// </summary>
    private static Dictionary<string, string> GetUtmParameters(string campaign, string content)
    {
        // Fixed source and medium values; the caller-supplied campaign and content are used
        // exactly as given.
        return new Dictionary<string, string>
        {
            ["utm_source"] = "launcher",
            ["utm_medium"] = "update",
            ["utm_campaign"] = campaign,
            ["utm_content"] = content
        };
    }

    /// <summary>
    /// Installs a downloaded update.
    /// </summary>
    public async Task InstallUpdateAsync(string installerPath, bool silent = true, bool restartAfterUpdate = true)
    {
        try
        {
            // The installer may restart the launcher when restartAfterUpdate is true, so nothing
            // after this call is guaranteed to run.
            StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Installing);
            
            // Use the launcher install service to run the installer
            await _installService.RunInstallerAsync(installerPath, silent, restartAfterUpdate);
        }
        catch (Exception ex)
        {
            // Reports Error, then rethrows so the caller also sees the failure.
            StatusChanged?.Invoke(this, ILauncherUpdateService.Status.Error);
            PathHelper.Log($"[LauncherUpdateService] InstallUpdateAsync failed: {ex.Message}");
            throw;
        }
    }
    
    
    /// <summary>
    /// Maps a GameBuild from the API to a LauncherVersionInfo model.
    /// </summary>
    /// <param name="build">The game build</param>
    /// <returns>The launcher version info</returns>
    private static LauncherVersionInfo MapBuildToVersionInfo(GameBuild build)
    {
        // Extract installer filename from build URL
        var installerFileName = "RenneNoSetup.exe";
        // Without a URL the default file name is used, and DownloadUrl below is left blank or
        // null.
        if (!string.IsNullOrWhiteSpace(build.BuildUrl))
        {
            // The URL must be absolute; otherwise this throws and the check that called it ends
            // with an Error status.
            var uri = new Uri(build.BuildUrl);
            // LocalPath excludes the query string, so a URL whose path ends in
            // "/files/Setup.exe?x=1" yields "Setup.exe".
            installerFileName = Path.GetFileName(uri.LocalPath);
        }

        // UploadDate uses the deploy date when present and otherwise the create date, in
        // round-trip "o" format.
        return new LauncherVersionInfo(build.BuildVersion)
        {
            InstallerFileName = installerFileName,
            DownloadUrl = build.BuildUrl,
            BuildId = build.Id,
            UploadDate = build.DeployDate?.ToString("o") ?? build.CreateDate.ToString("o"),
            ReleaseNotes = build.PatchNotes,
            IsMandatory = build.IsMandatory
        };
    }

    /// <summary>
    /// Determines whether this is a development or release build.
    /// </summary>
    /// <returns>Either "development" or "release"</returns>
    private static string GetBuildType()
    {
        try
        {
            // Try to get build type from assembly metadata
            var informationalVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                
            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                // Only the text after the first '+' is checked. For example, "1.2.3+d.55" is
                // development, while "1.2.3+r.33" or no '+' gives release.
                if (informationalVersion.Contains('+') && 
                    informationalVersion.Split('+')[1].StartsWith("d", StringComparison.OrdinalIgnoreCase))
                {
                    return "development";
                }
            }
            
            // Default to release build
            return "release";
        }
        catch
        {
            // A failure while reading the attribute falls back to release instead of failing
            // construction.
            return "release";
        }
    }

    /// <summary>
    /// Releases unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribing first keeps state events from restarting polling while it is being torn
        // down.
        _sessionService.StateChanged -= OnSessionServiceStateChanged;
        _launcherService.GameStateChanged -= OnGameStateChanged;
        
        // Cancelling ends a running poll loop through its OperationCanceledException handler.
        if (_updateCts != null)
        {
            _updateCts.Cancel();
            _updateCts.Dispose();
        }
    }
}
