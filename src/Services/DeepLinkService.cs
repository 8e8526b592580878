/*
 * Gathers deep-link URLs into the shared DeepLinkModel, either from the process command line or
 * from a named pipe. One process forwards its URL by writing it to the pipe. A process that has
 * started listening reads each connection's text and assigns it to the model. Both ends compute
 * the same pipe name from build version, build id, user name and device id, so only processes
 * matching on all four connect. Stopping cancels the listener, after which listening may be
 * started again.
 */
using RenneNo.Data.Runtime;
using RenneNo.Models;
using System.IO.Pipes;

namespace RenneNo.Services;

internal class DeepLinkService
{
    public DeepLinkService(DeepLinkModel deepLinkModel)
    {
        _deepLinkModel = deepLinkModel;
    }

    /// <summary>
    /// Leaves the model untouched when no argument qualifies, so an existing deep link is not
    /// cleared.
    /// </summary>
    internal void ReadCommandLineArgs()
    {
        var deepLink = GetDeepLinkFromCommandLineArgs();

        if (deepLink != null)
        {
            _deepLinkModel.DeepLink = deepLink;
        }
    }

    /// <summary>
    /// Any failure is logged and swallowed, including no listener accepting within the 2000 ms
    /// connect timeout, so the caller gets no signal that delivery failed.
    /// </summary>
    internal void SendDeepLinkToPrimaryInstance(DeepLink deepLink)
    {
        try
        {
            PathHelper.Log($"[App] Sending deep link to the primary instance: {deepLink.Url}");
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipeClient.Connect(2000);
            using var writer = new StreamWriter(pipeClient) { AutoFlush = true };
            // No terminator is written. The listener's ReadToEndAsync finishes when this client
            // disposes the pipe at the end of the method.
            writer.Write(deepLink.Url);
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[App] Failed to send deep link to the primary instance: {ex.Message}");
        }
    }

    private static DeepLink? GetDeepLinkFromCommandLineArgs()
    {
        var args = Environment.GetCommandLineArgs();

        foreach (var arg in args)
        { 
            // The first argument that parses as a deep link wins, and the remaining arguments are
            // ignored.
            if (TryParseDeepLinkUrl(arg, out string? url) && url is not null)
            {
                return new DeepLink(Url: url, Source: DeepLinkSource.CommandLine);
            }
        }

        return null;        
    }

    internal void StartListeningForDeepLinks()
    {
        // A second call while a listener is active does nothing, so at most one server loop runs
        // per service instance.
        if(_deepLinkListenerCTS != null)
        {
            return;
        }

        _deepLinkListenerCTS = new CancellationTokenSource();
        var token = _deepLinkListenerCTS.Token;

        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // A fresh server allowing one instance is created per message and disposed at
                    // the end of each iteration, which lets the next client connect to a new one.
                    using var pipeServer = new NamedPipeServerStream(pipeName: PipeName, direction: PipeDirection.In, maxNumberOfServerInstances: 1, transmissionMode: PipeTransmissionMode.Byte, options: PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                    await pipeServer.WaitForConnectionAsync(token);
                    token.ThrowIfCancellationRequested();

                    using var reader = new StreamReader(pipeServer);
                    string url = await reader.ReadToEndAsync();
                    token.ThrowIfCancellationRequested();

                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        var deepLink = new DeepLink(Url: url, Source: DeepLinkSource.NamedPipe);
                        _deepLinkModel.DeepLink = deepLink;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation escapes the loop and ends the task. Every other error is
                    // logged, and the loop goes back to waiting for a client.
                    throw;
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[App] Error while listening for deep links: {ex.Message}");
                }
            }
        },
        token);

    }

    internal void StopListeningForDeepLinks()
    {
        if(_deepLinkListenerCTS == null)
        {
            return;
        }

        // Cancelling wakes the pending WaitForConnectionAsync. Clearing the field lets a later
        // StartListeningForDeepLinks create a new listener.
        _deepLinkListenerCTS.Cancel();
        _deepLinkListenerCTS = null;
    }

    private static bool TryParseDeepLinkUrl(string value, out string? deepLinkUrl)
    {
        // The prefix test is a quick case-insensitive filter. The parsed scheme must then equal
        // DeepLinkScheme exactly, which rejects schemes that merely begin with it.
        if (value.StartsWith(DeepLinkScheme, StringComparison.OrdinalIgnoreCase) 
            && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) 
            && string.Equals(uri.Scheme, DeepLinkScheme, StringComparison.OrdinalIgnoreCase))   
        {
            UriComponents componentsToDefine = UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path | UriComponents.Query | UriComponents.Fragment;

            // Drops the scheme and keeps everything after it. For example,
            // "<scheme>://host/path?q=1#f" becomes "host/path?q=1#f".
            deepLinkUrl = uri.GetComponents(componentsToDefine, UriFormat.SafeUnescaped);
            return true;
        }

        deepLinkUrl = null;
        return false;   
    }

    private static string Version => LauncherBuildInfoProvider.GetCurrent().Version.ToString();
    private static string BuildId => LauncherBuildInfoProvider.GetCurrent().BuildId.ToString();
    private static string UserName => Environment.UserName;
    private static string DeviceId => DeviceInfoProvider.GetDeviceId();

    private const string BasePipeName = "RenneNo";

    private static string PipeName => $"{BasePipeName}_{Version}.{BuildId}_{UserName}_{DeviceId}";
    
    private const string DeepLinkScheme = "zaltatec";

    private DeepLinkModel _deepLinkModel;

    private CancellationTokenSource? _deepLinkListenerCTS;
}
