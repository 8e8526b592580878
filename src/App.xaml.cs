/*
 * Keeps the launcher to one running process with a named system mutex held in a static field. The
 * constructor reads command-line deep links, then tries the mutex; if another process owns it, a
 * command-line link is forwarded there and this process exits. CreateWindow opens the web view at
 * any pending link, clearing it from the shared model, before listening for more links.
 * ReleaseMutex and AcquireMutex give up and re-take the mutex at runtime.
 */
using System.Threading;
using RenneNo.Data.Runtime;
using RenneNo.Models;
using RenneNo.Services;

namespace RenneNo;

public partial class App : Application
{
    private const double DesktopMinWindowWidth = 1200;
    private const double DesktopMinWindowHeight = 700;

    /// <summary>
    /// Named system mutex, so every launcher process on the machine contends for one object.
    /// </summary>
    private const string AppMutexName = "RenneNoMutex";
    /// <summary>
    /// Set only while this process owns the mutex; null otherwise.
    /// </summary>
    private static Mutex? _appMutex;
    
    private readonly DeepLinkModel _deepLinkModel;
    private readonly DeepLinkService _deepLinkService;

    public App(DeepLinkModel deepLinkModel, ITelemetryService telemetryService)
    {
        InitializeComponent();

        _deepLinkModel = deepLinkModel;
        _deepLinkService = new DeepLinkService(deepLinkModel);
        // Runs before the mutex check so a duplicate launch's link is already in the model for
        // forwarding.
        _deepLinkService.ReadCommandLineArgs();

        // Prevent multiple instances of the launcher from running simultaneously.
        var mutexResult = CreateMutex();
        if (mutexResult == MutexCreationResult.AlreadyExistsExternal)
        {
            PathHelper.Log("[App] Warning: Another instance of the launcher is already running.");

            if (_deepLinkModel.DeepLink is { Source: DeepLinkSource.CommandLine } deepLink)
            {
                _deepLinkService.SendDeepLinkToPrimaryInstance(deepLink);
            }

            Environment.Exit(0);
        }
        else if (mutexResult != MutexCreationResult.Created)
        {
            // AlreadyExistsInternal or Error is only logged; startup goes on.
            PathHelper.Log($"[App] Unexpected mutex creation result: {mutexResult}");
        }

        telemetryService.TrackAppStart();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var startPath = GetStartPath();
        var window = new Window(new MainPage(startPath));
        window.MinimumWidth = DesktopMinWindowWidth;
        window.MinimumHeight = DesktopMinWindowHeight;

        // Start listening for deep-links after window is created.
        _deepLinkService.StartListeningForDeepLinks();

        var buildInfo = LauncherBuildInfoProvider.GetCurrent();
        PathHelper.Log($"RenneNo v{buildInfo.VersionString}");
        PathHelper.Log($"[App] Start path: {startPath}");

        return window;
    }

    private string GetStartPath()
    {
        // A plain launch opens '/'; a pending link opens its Url instead.
        var startPath = "/";

        if (_deepLinkModel.DeepLink is { } deepLink)
        {
            startPath = deepLink.Url;

            // Clear out the deep-link model to avoid reprocessing it
            _deepLinkModel.DeepLink = null;
        }

        return startPath;
    }

    /// <summary>
    /// Experiment with acquiring and releasing the mutex for updates.
    /// </summary>
    public static void AcquireMutex()
    {
        // AlreadyExistsInternal counts as success: this process already holds the mutex.
        var result = CreateMutex();
        
        if (result != MutexCreationResult.Created && result != MutexCreationResult.AlreadyExistsInternal)
        {
            PathHelper.Log($"[App] Warning: Failed to acquire mutex. Result: {result}");
        }
    }

    public static void ReleaseMutex()
    {
        try
        {
            if (_appMutex != null)
            {
                // Throws if called from a thread not owning the mutex; the catch writes that to
                // the console instead.
                _appMutex.ReleaseMutex();
                _appMutex.Dispose();
                // Nulling the field lets a later CreateMutex take the mutex again.
                _appMutex = null;

                Console.WriteLine("[App] Mutex released manually for update.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[App] Error releasing mutex: {ex.Message}");
        }
    }

    private static MutexCreationResult CreateMutex()
    {
        try
        {
            if (_appMutex != null)
            {
                return MutexCreationResult.AlreadyExistsInternal;
            }
            
            // Ownership is granted only when createdNew is true, that is, when this call created
            // the mutex.
            _appMutex = new Mutex(true, AppMutexName, out var createdNew);
            if (!createdNew)
            {
                // Another instance owns it, so this handle is not kept.
                _appMutex.Dispose();
                _appMutex = null;
            }
            return createdNew ? MutexCreationResult.Created : MutexCreationResult.AlreadyExistsExternal;
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[App] Failed to create mutex: {ex.Message}");
        }
        return MutexCreationResult.Error;
    }

    private enum MutexCreationResult
    {
        Created,
        AlreadyExistsInternal,
        AlreadyExistsExternal,
        Error
    }
}
