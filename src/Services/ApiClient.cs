/*
 * Sends the launcher's calls to the gateway and turns the answers into models, booleans or
 * APIResponse values. Each public method builds a key from its name and arguments and runs its
 * work through MakeSingleRequestAsync, so callers that overlap on a key share one task held in
 * _pendingRequests; RefreshTokenAsync does this through RefreshTokenInternal. Authenticated calls
 * go through MakeAuthenticatedRequestWithRetry, which attaches the session's bearer token. On a
 * 401 it joins the single shared refresh and resends once, and it ends the session if two refresh
 * tries fail. The constructor switches off HttpClient's own timeout, so each send carries its own
 * deadline: 60 seconds for API calls, and two hours per attempt for build downloads, which also
 * retry and report throttled progress. Failures are logged and mostly come back as null or false,
 * while the APIResponse-returning calls build error responses through ParseResponseAsync and
 * CreateExceptionResponse.
 */
using Microsoft.AspNetCore.WebUtilities;
using RenneNo.Data.Runtime;
using RenneNo.Models;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZaltatecGames.ClientModels;
using Zaltatec.API;

namespace RenneNo.Services
{
    /// <summary>
    /// API client for interacting with the GalveTix API.
    /// </summary>
    public class ApiClient : IApiClient
    {
        /// <summary>
        /// Receives the profile after a successful GetPlayerProfileAsync and is cleared with
        /// SetData(null) on logout; nothing else in this class reads it.
        /// </summary>
        private readonly IProfileDataModel _profileDataModel;
        
        // Prevents infinite hangs if no response is received from API
        private static readonly TimeSpan DefaultApiTimeout = TimeSpan.FromSeconds(60);
        
        /// <summary>
        /// Wall-clock limit for one download attempt, covering the header wait and the whole body
        /// because its token is passed on to the read loop; each of the up to three attempts gets a
        /// fresh two hours.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromHours(2);
        /// <summary>
        /// Prefix for every gateway call except pre-auth telemetry and build downloads, which use
        /// their own full URLs.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Target of SubmitPreAuthTelemetryAsync, the only call that builds its URL from this field
        /// instead of _baseUrl.
        /// </summary>
        private readonly string _preAuthTelemetryUrl;
        /// <summary>
        /// Shared by every send; since its own Timeout is set to infinite in the constructor,
        /// deadlines come only from the per-request cancellation tokens created in this class.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// In-flight work keyed by call name plus arguments. An entry lives only while its task
        /// runs, because MakeSingleRequestAsync adds it with GetOrAdd and removes it in a finally
        /// block, so results are never cached past completion.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<object>>> _pendingRequests;
        /// <summary>
        /// Source of the access token, refresh token and player id, and the owner of session start,
        /// update, validation and end; tokens are read from it on each request rather than copied
        /// into this class.
        /// </summary>
        private readonly ISessionService _sessionService;

        /// <summary>
        /// Must run before the HttpClient has sent anything, because HttpClient rejects a Timeout
        /// change once it has started a request. An unknown ServerKey with no configured telemetry
        /// URL makes GetPreAuthTelemetryUrl throw, so construction itself fails.
        /// </summary>
        public ApiClient(AppConfig appConfig, HttpClient httpClient, IProfileDataModel profileDataModel, ISessionService sessionService)
        {
            _httpClient = httpClient;
            _profileDataModel = profileDataModel;
            _sessionService = sessionService;
            // A gateway URL configured with a trailing '/' loses it here, so appending a path such
            // as '/api/login' does not produce a double slash.
            _baseUrl = appConfig.GetGatewayUrl().TrimEnd('/');
            // A configured URL always wins, even if it differs from the per-server default; the
            // switch is consulted only when configuration leaves the value null.
            _preAuthTelemetryUrl = appConfig.PreAuthTelemetryUrl ?? GetPreAuthTelemetryUrl(appConfig.ServerKey);
            _pendingRequests = new ConcurrentDictionary<string, Lazy<Task<object>>>();
            // Replaces HttpClient's built-in 100-second default so a two-hour download is not cut
            // off; the shorter API deadline is applied per request instead.
            _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// Reads the token afresh on every call, so a request rebuilt after a refresh carries the
        /// new token. When the token is null or empty the request is left without an Authorization
        /// header rather than failing; rejecting a null token is left to
        /// CreateAuthenticatedRequest.
        /// </summary>
        private void AddAuthHeader(HttpRequestMessage request)
        {
            var token = _sessionService.AccessToken;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        /// <summary>
        /// Used only when a failed auth response's body could not be deserialized as an ApiProblem.
        /// It tries three tiers in turn: JSON fields picked out by TryExtractProblemFields, then a
        /// short plain-text body, then a fixed generic message. For example, a 502 with body 'Bad
        /// gateway' yields Status 502 and Detail 'Bad gateway', while a 502 with an HTML page
        /// yields Detail 'Request failed.'.
        /// </summary>
        private static ApiProblem BuildFallbackProblem(int statusCode, string errorContent)
        {
            var problem = new ApiProblem
            {
                Status = statusCode
            };

            if (TryExtractProblemFields(errorContent, out var parsedTitle, out var parsedDetail))
            {
                problem.Title = parsedTitle;
                // When only a title was found, the title doubles as the detail so callers that
                // show Detail still get text; for example {"title":"Locked"} gives Title and
                // Detail both 'Locked'.
                problem.Detail = parsedDetail ?? parsedTitle;
                return problem;
            }

            if (IsPlainTextMessage(errorContent))
            {
                // Trimmed so surrounding whitespace or newlines from the server do not reach
                // whoever displays Detail.
                problem.Detail = errorContent.Trim();
                return problem;
            }

            problem.Detail = "Request failed.";
            return problem;
        }

        // Overloaded factory methods —
        //      CreateExceptionResponse(ex)
        //      CreateExceptionResponse(ex, code)
        //      CreateExceptionResponse(ex, code, details)
        //      CreateExceptionResponse(ex, details)
        private static APIResponse CreateExceptionResponse(Exception ex, params DetailedMessage[] details) =>
            CreateExceptionResponse(ex, ResponseCode.Undefined, details);

        /// <summary>
        /// Forwards to the ResponseCode overload by casting the enum, so the HTTP status number is
        /// carried into the response code; a 404 stays 404.
        /// </summary>
        private static APIResponse CreateExceptionResponse(Exception ex, HttpStatusCode code, params DetailedMessage[] details) =>
            CreateExceptionResponse(ex, (ResponseCode)code, details);

        /// <summary>
        /// Builds an Error response for an exception raised locally rather than an error body
        /// returned by the server. Type is the literal 'Exception', Title is the exception's type
        /// name such as 'TaskCanceledException', Detail is its message, and DetailedMessages carry
        /// the caller's friendlier text.
        /// </summary>
        private static APIResponse CreateExceptionResponse(Exception ex, ResponseCode code, params DetailedMessage[] details) =>
            new APIResponse(APIResponseResult.Error, code, new ErrorData
            {
                Type = "Exception",
                Title = ex.GetType().Name,
                Detail = ex.Message,
                DetailedMessages = details
            });

        // Overloaded factory methods —
        //      CreateExceptionResponse(ex)
        //      CreateExceptionResponse(ex, code)
        //      CreateExceptionResponse(ex, code, details)
        //      CreateExceptionResponse(ex, details)
        private static APIResponse<T> CreateExceptionResponse<T>(Exception ex, params DetailedMessage[] details) =>
            CreateExceptionResponse<T>(ex, ResponseCode.Undefined, details);

        /// <summary>
        /// Typed counterparts of the overloads above, used wherever the result has to be an
        /// APIResponse&lt;T&gt;, such as the typed send helper and ValidatePasswordResetTokenAsync.
        /// </summary>
        private static APIResponse<T> CreateExceptionResponse<T>(Exception ex, HttpStatusCode code, params DetailedMessage[] details) =>
            CreateExceptionResponse<T>(ex, (ResponseCode)code, details);

        private static APIResponse<T> CreateExceptionResponse<T>(Exception ex, ResponseCode code, params DetailedMessage[] details) =>
            new APIResponse<T>(APIResponseResult.Error, code, new ErrorData
            {
                Type = "Exception",
                Title = ex.GetType().Name,
                Detail = ex.Message,
                DetailedMessages = details
            });

        /// <summary>
        /// Maps each listed server key to its telemetry endpoint; any key not listed throws
        /// NotImplementedException, which surfaces from the constructor. A new HostKey value
        /// therefore needs a case here unless configuration always supplies PreAuthTelemetryUrl.
        /// </summary>
        private static string GetPreAuthTelemetryUrl(Zaltatec.Client.Core.Data.HostKey hostKey)
        {
            return hostKey switch
            {
                Zaltatec.Client.Core.Data.HostKey.LIVE_WEST =>
                    "https://download.launcher.example/analytics/analytics.dat",
                Zaltatec.Client.Core.Data.HostKey.STAGE_QA =>
                    "https://stagecdn.launcher.example/analytics/analytics.dat",
                Zaltatec.Client.Core.Data.HostKey.LOCAL_DEV =>
                    "https://devcdn.launcher.example/analytics/analytics.dat",
                Zaltatec.Client.Core.Data.HostKey.AWS_PROD =>
                    "",
                _ => throw new NotImplementedException($"Unhandled host key: {hostKey}")
            };
        }

        /// <summary>
        /// Returns the property only when it is a JSON string; a number, object or null under the
        /// same name gives null, so {"detail":42} counts as having no detail.
        /// JsonElement.TryGetProperty matches names case-sensitively, so 'Detail' does not match
        /// 'detail'.
        /// </summary>
        private static string? GetStringProperty(JsonElement root, string name)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }

            return null;
        }

        /// <summary>
        /// Streams a response body to disk in bufferSize chunks while reporting progress and
        /// logging. A non-success status throws an HttpRequestException whose message includes the
        /// numeric and named status, such as 'Download failed with status 404 NotFound.', and
        /// DownloadBuildAsync inspects that text to decide whether to retry. The file is opened
        /// with FileMode.Create, so any existing or partial file is truncated and every call writes
        /// from the first byte.
        /// </summary>
        private static async Task HandleDownloadResponseAsync(
            HttpResponseMessage response,
            string destinationPath,
            int bufferSize,
            IProgress<DownloadProgressInfo>? progress,
            CancellationToken cancellationToken)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read in full and logged so the server's explanation is kept;
                // it is appended to the exception message only when it is not blank.
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                PathHelper.Log($"[ApiClient] Download failed. Status: {(int)response.StatusCode} {response.StatusCode}. Body: {errorBody}");

                var statusLine = $"{(int)response.StatusCode} {response.StatusCode}";
                var bodyDetail = string.IsNullOrWhiteSpace(errorBody) ? string.Empty : $" Body: {errorBody}";
                throw new HttpRequestException($"Download failed with status {statusLine}.{bodyDetail}");
            }

            var contentLength = response.Content.Headers.ContentLength;
            // A missing or non-positive Content-Length becomes 0, which later code treats as an
            // unknown total: no time estimate, and a logged percentage of -1.
            var totalBytes = contentLength.HasValue && contentLength.Value > 0 ? contentLength.Value : 0L;
            var canReportProgress = progress != null;

            // Integer division truncates, so a 1,500,000-byte file logs as 1 MB and anything under
            // 1,048,576 bytes logs as 0 MB.
            PathHelper.Log($"[ApiClient] Download started. Total size: {totalBytes / (1024 * 1024):N0} MB");

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // FileShare.None keeps other readers and writers off the file until the stream is
            // disposed at the end of the method; useAsync lets WriteAsync use asynchronous file
            // I/O.
            await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, useAsync: true);

            var buffer = new byte[bufferSize];
            var totalRead = 0L;
            var lastLogTime = DateTime.UtcNow;
            var lastReportTime = DateTime.UtcNow;
            var lastSampleTime = DateTime.UtcNow;
            var lastSampleBytes = 0L;
            // Stays null until the first half-second sample, so early reports carry no speed or
            // estimate instead of one based on a few chunks.
            double? smoothedSpeed = null;

            if (canReportProgress)
            {
                // Report 0% immediately so the UI shows the bar right away
                progress?.Report(new DownloadProgressInfo
                {
                    BytesDownloaded = 0,
                    TotalBytes = totalBytes,
                    BytesPerSecond = null,
                    EstimatedTimeRemaining = null
                });
            }

            int bytesRead;
            // ReadAsync returns 0 only at the end of the stream, which ends the loop; a cancelled
            // token surfaces as OperationCanceledException from either the read or the write.
            while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // Only the first bytesRead bytes of the buffer are written, because the last read
                // usually fills it partly; writing the whole buffer would append stale bytes.
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalRead += bytesRead;

                // Calculate download speed and time remaining — always, regardless of throttle
                if (canReportProgress)
                {
                    var now = DateTime.UtcNow;
                    var sampleElapsed = (now - lastSampleTime).TotalSeconds;

                    // Update smoothed speed sample every ~0.5s
                    if (sampleElapsed >= 0.5)
                    {
                        // Bytes received since the previous sample, divided by the seconds since
                        // it, give the instant speed; for example, 1,000,000 bytes over 0.5 s is
                        // 2,000,000 B/s.
                        var sampleBytes = totalRead - lastSampleBytes;
                        if (sampleBytes > 0 && sampleElapsed > 0)
                        {
                            var instantSpeed = sampleBytes / sampleElapsed;
                            // Exponential smoothing weights the history at 0.8 and the new sample
                            // at 0.2. A smoothed 1,000,000 B/s with a new 2,000,000 B/s sample
                            // becomes 800,000 + 400,000 = 1,200,000 B/s, so a single burst or
                            // stall moves the shown speed only a fifth of the way.
                            smoothedSpeed = smoothedSpeed == null
                                ? instantSpeed
                                : (smoothedSpeed.Value * 0.8) + (instantSpeed * 0.2);
                        }

                        // The sample window is reset even when no bytes arrived, so a stall does
                        // not stretch the next window; the smoothed speed simply keeps its last
                        // value.
                        lastSampleTime = now;
                        lastSampleBytes = totalRead;
                    }

                    // Throttle UI updates: ~5x/sec instead of thousands of tiny updates
                    if ((now - lastReportTime).TotalSeconds >= 0.2)
                    {
                        TimeSpan? estimatedTimeRemaining = null;

                        // An estimate needs both a known total and a positive speed; for example,
                        // 60,000,000 bytes left at 1,200,000 B/s gives 50 seconds.
                        if (totalBytes > 0 && smoothedSpeed is > 0)
                        {
                            var remainingBytes = totalBytes - totalRead;
                            // Zero or negative remaining bytes, as at the very end or when more
                            // arrives than Content-Length announced, leave the estimate null
                            // instead of producing a zero or negative time.
                            if (remainingBytes > 0)
                            {
                                estimatedTimeRemaining = TimeSpan.FromSeconds(remainingBytes / smoothedSpeed.Value);
                            }
                        }

                        progress?.Report(new DownloadProgressInfo
                        {
                            BytesDownloaded = totalRead,
                            TotalBytes = totalBytes,
                            BytesPerSecond = smoothedSpeed,
                            EstimatedTimeRemaining = estimatedTimeRemaining
                        });

                        // Updated only when a report is actually sent, so the 0.2-second spacing
                        // is measured between reports, not between reads.
                        lastReportTime = now;
                    }
                }

                // Log progress every 10 seconds (OK to keep time-based here)
                if ((DateTime.UtcNow - lastLogTime).TotalSeconds >= 10)
                {
                    var megabytes = totalRead / (1024.0 * 1024.0);
                    // Without a known total the percentage is set to -1, so a download with no
                    // Content-Length logs '-1.0%' at each ten-second mark.
                    var percentage = totalBytes > 0 ? (totalRead / (double)totalBytes) * 100 : -1;
                    PathHelper.Log($"[ApiClient] Download progress: {megabytes:N1} MB downloaded ({percentage:N1}%)");
                    lastLogTime = DateTime.UtcNow;
                }
            }

            // Flushed before the closing report, so by the time the caller sees it the buffered
            // bytes have been handed to the operating system.
            await fileStream.FlushAsync(cancellationToken);

            // Ensure final 100% is shown even if last read() wasn’t throttled
            if (canReportProgress)
            {
                // Sent even when the total was unknown, with BytesDownloaded set to the full count
                // and the estimate cleared, so the final state does not depend on when the last
                // throttled report happened.
                progress?.Report(new DownloadProgressInfo
                {
                    BytesDownloaded = totalRead,
                    TotalBytes = totalBytes,
                    BytesPerSecond = smoothedSpeed,
                    EstimatedTimeRemaining = null
                });
            }

            PathHelper.Log($"[ApiClient] Download complete: {destinationPath} ({totalRead / (1024.0 * 1024.0):N1} MB)");
        }

        /// <summary>
        /// Accepts a body as a displayable message only when, after trimming, it is non-empty, does
        /// not start like JSON or markup ('{', '[' or '&lt;'), and has at most 200 characters. A
        /// 201-character error sentence is rejected and falls back to the generic detail.
        /// </summary>
        private static bool IsPlainTextMessage(string value)
        {
            var trimmed = value.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            if (trimmed.StartsWith("{", StringComparison.Ordinal) ||
                trimmed.StartsWith("[", StringComparison.Ordinal) ||
                trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                return false;
            }

            return trimmed.Length <= 200;
        }

        // Mark: -- Core Logic --

        private async Task<HttpResponseMessage?> MakeAuthenticatedRequestWithRetry(Func<HttpRequestMessage> requestFactory)
        {
            // Returns null when a send produced no response at all (timeout, transport failure or
            // another exception inside HttpSendWithDefaultTimeoutAsync); any response returned is
            // owned and disposed by the caller. The factory is called again for the resend because
            // an HttpRequestMessage cannot be sent twice. A null access token makes
            // CreateAuthenticatedRequest throw straight out of this method.
            var request = CreateAuthenticatedRequest(requestFactory);
            var response = await HttpSendWithDefaultTimeoutAsync(request);
            if (response == null)
            {
                return null;
            }

            if (response.IsSuccessStatusCode)
            {
                // A success also marks the session as valid in the session service; failures other
                // than 401 leave the session untouched.
                _sessionService.ValidateSession(); // Reset retry counter on successful request
                return response;
            }

            // Only 401 triggers a refresh; a 403 or a 500, for example, is returned to the caller
            // as it is.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            // Response is 401 (unauthorized),
            // Refresh the token (retry once in case of network failure or transient issue)
            PathHelper.Log("[ApiClient] Received unauthorized response, attempting token refresh and retry...");

            // The loop retries the refresh, not the request. Up to two refresh calls are made, and
            // the first one that yields credentials leads to exactly one resend whose outcome is
            // returned whether or not it succeeds, so a second 401 is not refreshed again.
            const int maxRetries = 2;
            for (var attempt = 0; attempt < maxRetries; attempt++)
            {
                // RefreshTokenInternal is deduplicated by a fixed key, so several requests that
                // hit 401 at the same moment share one refresh call and then rebuild with whatever
                // token the session service then holds.
                var newSession = await RefreshTokenInternal();
                if (newSession != null)
                {
                    PathHelper.Log("[ApiClient] Token refresh successful, retrying request...");
                    request = CreateAuthenticatedRequest(requestFactory);
                    // The 401 response is disposed before it is replaced, since the caller only
                    // disposes the one finally returned.
                    response.Dispose();
                    response = await HttpSendWithDefaultTimeoutAsync(request);
                    return response;
                }
            }

            // If refresh fails or retrying fails, log out and return the failure response.
            PathHelper.Log($"[ApiClient] Token refresh failed after {maxRetries} attempts. Request cannot be completed.");
            // Reached only when both refresh calls returned null; the session is ended and the
            // original 401 response is returned, so callers see an Unauthorized status rather than
            // null.
            _sessionService.EndSession();

            return response;
        }

        /// <summary>
        /// Typed twin of the method above, with the same single-refresh-then-resend rule. Sends go
        /// through SendWithDefaultTimeoutAsync&lt;T&gt;, so timeouts and transport errors come back
        /// as Error responses with ResponseCode.Undefined instead of null. Nothing needs disposing,
        /// because the HTTP response has already been read and disposed inside the helper.
        /// </summary>
        private async Task<APIResponse<T>> MakeAuthenticatedRequestWithRetry<T>(Func<HttpRequestMessage> requestFactory)
        {
            var request = CreateAuthenticatedRequest(requestFactory);
            var response = await SendWithDefaultTimeoutAsync<T>(request);

            if (response.Succeeded)
            {
                _sessionService.ValidateSession(); // Reset retry counter on successful request
                return response;
            }

            // Exception responses carry ResponseCode.Undefined, so a timeout or transport failure
            // never takes the refresh path here.
            if (response.ResponseCode != ResponseCode.Unauthorized)
            {
                return response;
            }

            // Response is 401 (unauthorized),
            // Refresh the token (retry once in case of network failure or transient issue)
            PathHelper.Log("[ApiClient] Received unauthorized response, attempting token refresh and retry...");

            const int maxRetries = 2;
            for (var attempt = 0; attempt < maxRetries; attempt++)
            {
                var newSession = await RefreshTokenInternal();
                if (newSession != null)
                {
                    PathHelper.Log("[ApiClient] Token refresh successful, retrying request...");
                    request = CreateAuthenticatedRequest(requestFactory);
                    response = await SendWithDefaultTimeoutAsync<T>(request);
                    return response;
                }
            }

            // If refresh fails or retrying fails, log out and return the failure response.
            PathHelper.Log($"[ApiClient] Token refresh failed after {maxRetries} attempts. Request cannot be completed.");
            _sessionService.EndSession();

            return response;
        }

        /// <summary>
        /// Checks the token before the factory runs, so a missing token throws
        /// InvalidOperationException without building a request. Public callers catch it in their
        /// own try blocks and report it as null, false or an exception response. An empty but
        /// non-null token passes this check, and AddAuthHeader then leaves the header off.
        /// </summary>
        private HttpRequestMessage CreateAuthenticatedRequest(Func<HttpRequestMessage> requestFactory)
        {
            if (_sessionService.AccessToken == null)
            {
                throw new InvalidOperationException("No access token available for authenticated request.");
            }
            var request = requestFactory();
            AddAuthHeader(request);
            return request;
        }

        /// <summary>
        /// Shared by login and registration; it sends without an Authorization header because no
        /// session exists yet. There are three outcomes: null when nothing usable came back (no
        /// response, an exception, or a success body that deserializes to null); a successful
        /// AuthResult after the session has been started; or a failed AuthResult carrying the
        /// server's problem details.
        /// </summary>
        private async Task<AuthResult?> MakeAuthRequest<T>(string relativeUri, T payload) where T : AuthRequest
        {
            try
            {
                var url = _baseUrl + relativeUri;
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = JsonContent.Create(payload)
                };

                // The using disposes the response on every path, including the early returns
                // below.
                using var response = await HttpSendWithDefaultTimeoutAsync(request);
                if (response == null)
                {
                    return null;
                }

                if (response.IsSuccessStatusCode)
                {
                    var session = await response.Content.ReadFromJsonAsync<SessionCredentials>();
                    if (session == null)
                    {
                        PathHelper.Log("[ApiClient] Authentication succeeded but response deserialization failed.");
                        return null;
                    }

                    // The session is started before the result reaches the caller, so by the time
                    // LoginAsync or RegisterAsync completes, the new tokens are already in the
                    // session service.
                    _sessionService.StartSession(session);

                    return new AuthResult
                    {
                        Success = true,
                        Session = session
                    };
                }

                // Problem can be null if the body deserializes to nothing; the log line tolerates
                // that with the null-conditional.
                var problem = await ReadProblemAsync(response);

                PathHelper.Log($"[ApiClient] Auth failed. Status: {response.StatusCode}, Error: {problem?.Detail}");
                return new AuthResult
                {
                    Success = false,
                    Problem = problem
                };
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their stack trace and, like a missing response,
                // mapped to null.
                PathHelper.Log("[ApiClient] Auth exception: " + ex.Message);
                PathHelper.Log("[ApiClient] Stack trace: " + ex.StackTrace);

                return null;
            }
        }

        /// <summary>
        /// Joins concurrent calls that share a key into one run of the first caller's factory.
        /// GetOrAdd either stores this call's Lazy or hands back the one already present, and the
        /// factories of later callers are discarded; ExecutionAndPublication makes the factory run
        /// at most once even if several threads read Value together. For example, two screens
        /// calling GetGamePlayerAsync(42) together both get the key 'GetGamePlayerAsync_42' and
        /// await one HTTP request.
        /// </summary>
        private async Task<T?> MakeSingleRequestAsync<T>(string key, Func<Task<T?>> factory)
        {
            // Create a lazy wrapper around the user’s factory
            var lazyTask = new Lazy<Task<object?>>(
                async () => await factory().ConfigureAwait(false),
                LazyThreadSafetyMode.ExecutionAndPublication);

            // Get or add our Lazy<Task<object?>> to the map
            var entry = _pendingRequests.GetOrAdd(key, lazyTask);

            // If the shared task faults, every awaiter rethrows the same exception. The finally
            // block removes the entry with a key-value pair, which succeeds only while the key
            // still maps to this same Lazy, so every awaiter can attempt removal harmlessly, a
            // newer entry added under the key is left alone, and the next call after completion
            // starts fresh.
            try
            {
                // Await its Task<object?>
                var result = await entry.Value.ConfigureAwait(false);
                // The factory's result was boxed into object by the lazy wrapper; this cast
                // recovers it, and a null result passes through as null.
                return (T?)result;
            }
            finally
            {
                // Remove only our entry so new calls aren’t affected
                _pendingRequests.TryRemove(new KeyValuePair<string, Lazy<Task<object>>>(key, entry));
            }
        }

        /// <summary>
        /// The same joining for calls that return the non-generic APIResponse, except that a null
        /// result is reported by throwing InvalidOperationException to every awaiter instead of
        /// returning null.
        /// </summary>
        private async Task<APIResponse> MakeSingleRequestAsync(string key, Func<Task<APIResponse>> factory)
        {
            // Create a lazy wrapper around the user’s factory
            var lazyTask = new Lazy<Task<object?>>(
                async () => await factory().ConfigureAwait(false),
                LazyThreadSafetyMode.ExecutionAndPublication);

            // Get or add our Lazy<Task<object?>> to the map
            var entry = _pendingRequests.GetOrAdd(key, lazyTask);

            try
            {
                // Await its Task<object?>
                var result = await entry.Value.ConfigureAwait(false);

                if (result != null)
                {
                    return (APIResponse)result; // Downcast and return.
                }

                throw new InvalidOperationException($"Factory for key '{key}' returned null, expected APIResponse.");
            }
            finally
            {
                // Remove only our entry so new calls aren’t affected
                _pendingRequests.TryRemove(new KeyValuePair<string, Lazy<Task<object>>>(key, entry));
            }
        }

        /// <summary>
        /// Typed counterpart for APIResponse&lt;T&gt; results; a null result again throws, and the
        /// message names the expected type.
        /// </summary>
        private async Task<APIResponse<T>> MakeSingleRequestAsync<T>(string key, Func<Task<APIResponse<T>>> factory)
        {
            // Create a lazy wrapper around the user’s factory
            var lazyTask = new Lazy<Task<object?>>(
                async () => await factory().ConfigureAwait(false),
                LazyThreadSafetyMode.ExecutionAndPublication);

            // Get or add our Lazy<Task<object?>> to the map
            var entry = _pendingRequests.GetOrAdd(key, lazyTask);

            try
            {
                // Await its Task<object?>
                var result = await entry.Value.ConfigureAwait(false);

                if (result != null)
                {
                    return (APIResponse<T>)result; // Downcast and return.
                }

                throw new InvalidOperationException($"Factory for key '{key}' returned null, expected APIResponse<{typeof(T).Name}>.");
            }
            finally
            {
                // Remove only our entry so new calls aren’t affected
                _pendingRequests.TryRemove(new KeyValuePair<string, Lazy<Task<object>>>(key, entry));
            }
        }

        /// <summary>
        /// Turns an HTTP response into an APIResponse without throwing. A success status returns at
        /// once, and the body is never read. For a failure the body is read as ErrorData, and if
        /// that throws or yields null the result is an exception response that still carries the
        /// HTTP status; a 500 with an HTML body, for example, becomes an Error with code 500 and a
        /// detailed message saying the error data could not be read.
        /// </summary>
        private static async Task<APIResponse> ParseResponseAsync(HttpResponseMessage response)
        {
            var responseCode = response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                return new APIResponse(APIResponseResult.Success, responseCode, null);
            }

            var content = await response.Content.ReadAsStringAsync();
            try
            {
                var errorData = Json.Deserialize<ErrorData>(content);
                // A null deserialization is turned into a thrown exception so it takes the same
                // catch path as malformed JSON.
                return errorData != null
                    ? new APIResponse(APIResponseResult.Error, responseCode, errorData)
                    : throw new Exception("Deserialized error data is null.");
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[ApiClient] Error deserialization failed: {ex}");

                return CreateExceptionResponse(ex, responseCode, new DetailedMessage
                {
                    ErrorMessage = "The call failed and the error data could not be read."
                });
            }
        }

        /// <summary>
        /// Typed version with three paths. A 204 No Content succeeds without Data; any other
        /// success must deserialize to a non-null T, or it becomes an Error response even though
        /// the HTTP call succeeded; a failure is read as ErrorData as in the untyped version. A 200
        /// with an empty or unreadable body therefore reports Result Error with response code 200.
        /// </summary>
        private static async Task<APIResponse<T>> ParseResponseAsync<T>(HttpResponseMessage response)
        {
            var responseCode = response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                // Support 204 No Content explicitly as "succeeded" with no data.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return new APIResponse<T>(APIResponseResult.Success, responseCode);
                }

                var content = await response.Content.ReadAsStringAsync();
                try
                {
                    var data = Json.Deserialize<T>(content);
                    return data != null
                        ? new APIResponse<T>(APIResponseResult.Success, responseCode, data)
                        : throw new Exception("Deserialized data is null.");
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Data deserialization failed: {ex}");

                    return CreateExceptionResponse<T>(ex, responseCode, new DetailedMessage
                    {
                        ErrorMessage = "The call succeeded but the response data could not be read."
                    });
                }
            }
            else
            {
                var content = await response.Content.ReadAsStringAsync();
                try
                {
                    var errorData = Json.Deserialize<ErrorData>(content);
                    return errorData != null
                        ? new APIResponse<T>(APIResponseResult.Error, responseCode, errorData)
                        : throw new Exception("Deserialized error data is null.");
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Error deserialization failed: {ex}");

                    return CreateExceptionResponse<T>(ex, responseCode, new DetailedMessage
                    {
                        ErrorMessage = "The call failed and the error data could not be read."
                    });
                }
            }
        }

        /// <summary>
        /// Produces the problem details for a failed auth response. A blank body gives a problem
        /// with only Status set. Otherwise whatever Json.Deserialize returns for ApiProblem is
        /// passed back, and BuildFallbackProblem's field extraction and plain-text checks run only
        /// when that call throws.
        /// </summary>
        private static async Task<ApiProblem?> ReadProblemAsync(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(content))
            {
                return new ApiProblem
                {
                    Status = (int)response.StatusCode
                };
            }

            try
            {
                return Json.Deserialize<ApiProblem>(content);
            }
            catch (Exception ex)
            {
                PathHelper.Log("[ApiClient] Problem deserialization failed: " + ex.Message);
                return BuildFallbackProblem((int)response.StatusCode, content);
            }
        }

        /// <summary>
        /// Exchanges the stored refresh token for new credentials and stores them through
        /// UpdateSession. The fixed key makes it one shared call: the public RefreshTokenAsync and
        /// every 401 retry join the same refresh in flight. Each failure returns null, whether it
        /// is a missing player id, a missing refresh token, no response, a non-success status or an
        /// exception, and the retry loop counts that as a failed attempt.
        /// </summary>
        private async Task<SessionCredentials?> RefreshTokenInternal()
        {
            var key = nameof(RefreshTokenInternal);
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var playerId = _sessionService.PlayerId;
                    if (playerId == null)
                    {
                        PathHelper.Log("[ApiClient] No player ID available for token refresh.");
                        return null;
                    }

                    var refreshToken = _sessionService.RefreshToken;
                    if (refreshToken == null)
                    {
                        PathHelper.Log("[ApiClient] No refresh token available for token refresh.");
                        return null;
                    }

                    // Device details are collected on each refresh and sent inside the body next
                    // to the refresh token.
                    var deviceInfo = DeviceInfoProvider.GetDeviceInfo();

                    PathHelper.Log("[ApiClient] Refreshing token for player: " + playerId);

                    var refreshRequest = new
                    {
                        RefreshToken = refreshToken,
                        CrtString = new
                        {
                            DeviceId = deviceInfo.DeviceId,
                            OperatingSystem = deviceInfo.Os,
                            UserAgent = deviceInfo.UserAgent,
                            DeviceModel = deviceInfo.DeviceModel
                        }
                    };

                    // Built by hand rather than through CreateAuthenticatedRequest, so a refresh
                    // can proceed even when the access token is null; the bearer header is still
                    // attached when a token exists.
                    var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/refresh")
                    {
                        Content = JsonContent.Create(refreshRequest)
                    };

                    // The player id travels in an X-Player-Id header, separate from the refresh
                    // token in the JSON body.
                    request.Headers.Add("X-Player-Id", playerId);
                    AddAuthHeader(request);

                    using var response = await HttpSendWithDefaultTimeoutAsync(request);
                    if (response == null)
                    {
                        return null;
                    }

                    PathHelper.Log($"[ApiClient] Refresh response status: {response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    {
                        var newCredentials = await response.Content.ReadFromJsonAsync<SessionCredentials>();
                        // A success body that deserializes to null is returned as null without
                        // touching the session, so it counts as a failed refresh.
                        if (newCredentials != null)
                        {
                            _sessionService.UpdateSession(newCredentials);
                        }

                        return newCredentials;
                    }
                    else
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        PathHelper.Log($"[ApiClient] Token refresh failed. Status: {response.StatusCode}, Error: {errorContent}");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Token refresh exception: " + ex.Message);
                    return null;
                }
            });
        }

        //
        // Single place to apply the default API wall-clock timeout
        //
        private async Task<HttpResponseMessage?> HttpSendWithDefaultTimeoutAsync(HttpRequestMessage request)
        {
            // Any response returned belongs to the caller to dispose. Every exception is logged
            // and swallowed, so null covers a timeout, a transport failure and anything else; the
            // three catch blocks differ only in their log line. The token also covers the body,
            // because SendAsync without a completion option buffers the whole content before
            // returning, so disposing the token source on return does not affect later reads of
            // that content.
            using var timeoutCts = new CancellationTokenSource(DefaultApiTimeout);
            try
            {
                PathHelper.Log($"[ApiClient] [Request {request.Method}] {request.RequestUri}");

                var response = await _httpClient.SendAsync(request, timeoutCts.Token);

                var status = response.IsSuccessStatusCode ? "Success" : "Error";
                PathHelper.Log($"[ApiClient] [Response {status}: {(int)response.StatusCode} {response.StatusCode}] {request.RequestUri}\n{response.Content}");

                return response;
            }
            catch (OperationCanceledException oce)
            {
                // OperationCanceledException includes the TaskCanceledException that HttpClient
                // throws when the 60 seconds elapse; no caller token is involved, so any
                // cancellation here is logged as a timeout.
                PathHelper.Log($"[ApiClient] [Timeout] {request.RequestUri} timed out after {DefaultApiTimeout.TotalSeconds:N0}s: {oce.Message}");
            }
            catch (HttpRequestException hre)
            {
                PathHelper.Log($"[ApiClient] [Transport failure] {request.RequestUri} failed: {hre.Message}");
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[ApiClient] [Unexpected error] {request.RequestUri} exception: {ex.Message}");
            }

            return null;
        }

        //
        // Single place to apply the default API wall-clock timeout
        //
        private async Task<APIResponse> SendWithDefaultTimeoutAsync(HttpRequestMessage request)
        {
            // Returns an APIResponse on every path: either the parsed response, or an exception
            // response with ResponseCode.Undefined for a timeout, transport failure or other
            // error, each with a DetailedMessage naming the request URI. The HTTP response is
            // disposed when the method returns, after ParseResponseAsync has read what it needs.
            using var timeoutCts = new CancellationTokenSource(DefaultApiTimeout);
            try
            {
                PathHelper.Log($"[ApiClient] [Request {request.Method}] {request.RequestUri}");

                // Parsing happens inside the try, so an exception while reading the body is caught
                // too and reported as an unexpected error.
                using var httpResponse = await _httpClient.SendAsync(request, timeoutCts.Token);
                var apiResponse = await ParseResponseAsync(httpResponse);

                var status = httpResponse.IsSuccessStatusCode ? "Success" : "Error";
                PathHelper.Log($"[ApiClient] [Response {status}: {(int)httpResponse.StatusCode} {httpResponse.StatusCode}] {request.RequestUri}\n{httpResponse.Content}");

                return apiResponse;
            }
            catch (OperationCanceledException oce)
            {
                PathHelper.Log($"[ApiClient] [Timeout] {request.RequestUri} timed out after {DefaultApiTimeout.TotalSeconds:N0}s: {oce.Message}");
                var errorMessage = new DetailedMessage()
                {
                    ErrorMessage = $"The request to {request.RequestUri} timed out."
                };
                return CreateExceptionResponse(oce, errorMessage);
            }
            catch (HttpRequestException hre)
            {
                PathHelper.Log($"[ApiClient] [Transport failure] {request.RequestUri} failed: {hre.Message}");
                var errorMessage = new DetailedMessage()
                {
                    ErrorMessage = $"A transport failure occurred while calling {request.RequestUri}."
                };
                return CreateExceptionResponse(hre, errorMessage);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[ApiClient] [Unexpected error] {request.RequestUri} exception: {ex.Message}");
                var errorMessage = new DetailedMessage()
                {
                    ErrorMessage = $"An unexpected error occurred while calling {request.RequestUri}."
                };
                return CreateExceptionResponse(ex, errorMessage);
            }
        }

        //
        // Single place to apply the default API wall-clock timeout
        //
        private async Task<APIResponse<T>> SendWithDefaultTimeoutAsync<T>(HttpRequestMessage request)
        {
            // Same shape as the untyped helper, but it parses with ParseResponseAsync<T>;
            // MakeAuthenticatedRequestWithRetry<T> and ValidatePasswordResetTokenAsync send
            // through it.
            using var timeoutCts = new CancellationTokenSource(DefaultApiTimeout);
            try
            {
                PathHelper.Log($"[ApiClient] [Request {request.Method}] {request.RequestUri}");

                using var httpResponse = await _httpClient.SendAsync(request, timeoutCts.Token);
                var apiResponse = await ParseResponseAsync<T>(httpResponse);

                var status = httpResponse.IsSuccessStatusCode ? "Success" : "Error";
                PathHelper.Log($"[ApiClient] [Response {status}: {(int)httpResponse.StatusCode} {httpResponse.StatusCode}] {request.RequestUri}\n{httpResponse.Content}");

                return apiResponse;
            }
            catch (OperationCanceledException oce)
            {
                PathHelper.Log($"[ApiClient] [Timeout] {request.RequestUri} timed out after {DefaultApiTimeout.TotalSeconds:N0}s: {oce.Message}");
                var errorMessage = new DetailedMessage()
                {
                    ErrorMessage = $"The request to {request.RequestUri} timed out."
                };
                return CreateExceptionResponse<T>(oce, errorMessage);
            }
            catch (HttpRequestException hre)
            {
                PathHelper.Log($"[ApiClient] [Transport failure] {request.RequestUri} failed: {hre.Message}");
                var errorMessage = new DetailedMessage()
                {
                    ErrorMessage = $"A transport failure occurred while calling {request.RequestUri}."
                };
                return CreateExceptionResponse<T>(hre, errorMessage);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[ApiClient] [Unexpected error] {request.RequestUri} exception: {ex.Message}");
                var errorMessage = new DetailedMessage()
                {
                    ErrorMessage = $"An unexpected error occurred while calling {request.RequestUri}."
                };
                return CreateExceptionResponse<T>(ex, errorMessage);
            }
        }

        /// <summary>
        /// Removes a partial download after a failed attempt. Errors are logged and swallowed so
        /// cleanup never replaces the download's own exception, and a missing file is not an error.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    PathHelper.Log("[ApiClient] Cleaned up partial file: " + path);
                }
            }
            catch (Exception ex)
            {
                PathHelper.Log("[ApiClient] Failed to clean up partial file: " + ex.Message);
            }
        }

        // Safe deserialization helper with logging
        private static bool TryDeserialize<T>(string json, out T result)
        {
            // Wraps Json.Deserialize so that trying several candidate shapes in turn never throws:
            // any exception, or a null result, yields false with result set to default. JSON
            // errors also print the input, cut to its first 500 characters with '...' appended
            // when longer, so a 2,000-character body prints 500 characters plus '...'. Output goes
            // to the console, not PathHelper.Log.
            try
            {
                result = Json.Deserialize<T>(json);
                return result != null;
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"[ApiClient] TryDeserialize<{typeof(T).Name}> failed: {ex.Message}");
                Console.WriteLine($"[ApiClient] JSON preview: {(json.Length > 500 ? json.Substring(0, 500) + "..." : json)}");
                result = default;
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ApiClient] TryDeserialize<{typeof(T).Name}> unexpected error: {ex.Message}");
                result = default;
                return false;
            }
        }

        /// <summary>
        /// Reads problem fields from a JSON object without a model type. Detail is looked up in
        /// this order: 'detail', then 'message', then 'error', then the first string in 'errors',
        /// each later source consulted only while the result so far is null or whitespace. For
        /// example, {"title":"Invalid","errors":{"Email":["Email is required."]}} gives title
        /// 'Invalid' and detail 'Email is required.'. It returns true when either field has text,
        /// and false for a non-object root such as an array or for unparseable text.
        /// </summary>
        private static bool TryExtractProblemFields(string json, out string? title, out string? detail)
        {
            title = null;
            detail = null;

            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                var root = document.RootElement;
                title = GetStringProperty(root, "title");
                detail = GetStringProperty(root, "detail");

                if (string.IsNullOrWhiteSpace(detail))
                {
                    detail = GetStringProperty(root, "message")
                             ?? GetStringProperty(root, "error");
                }

                if (string.IsNullOrWhiteSpace(detail))
                {
                    detail = TryGetFirstErrorFromErrorsObject(root);
                }

                return !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(detail);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        // Extract errors object first value
        private static string? TryGetFirstErrorFromErrorsObject(JsonElement root)
        {
            // Handles two shapes of 'errors'. In an object that maps names to arrays of messages,
            // properties are walked in document order and the first string found wins; in a plain
            // array, the first string element wins. Non-string entries and non-array property
            // values are skipped, so {"errors":{"Email":"bad"}} yields null.
            if (!root.TryGetProperty("errors", out var errorsElement))
            {
                return null;
            }

            if (errorsElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var errorProperty in errorsElement.EnumerateObject())
                {
                    if (errorProperty.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in errorProperty.Value.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                return item.GetString();
                            }
                        }
                    }
                }
            }

            if (errorsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in errorsElement.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        return item.GetString();
                    }
                }
            }

            return null;
        }

        // Mark: -- App Account API Calls --
        #region M::App Account API Calls

        // POST: api/gameplayer/accept-privacy
        // JWT-only PlayerId derived from Player entity.
        public async Task<GamePlayer?> AcceptGamePrivacyAsync(long gameId, DateTime? acceptedAt = null)
        {
            // Keyed by game id only, so overlapping calls for the same game share one POST even if
            // their acceptedAt values differ, and the first caller's timestamp is the one sent. It
            // returns the updated GamePlayer on success and null for every failure: no response, a
            // non-success status (including a 401 after failed refreshes), a missing access token,
            // or an exception.
            var key = $"{nameof(AcceptGamePrivacyAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/gameplayer/accept-privacy";
                    var payload = new GamePlayerAcceptanceRequest
                    {
                        GameId = gameId,
                        AcceptedAt = acceptedAt
                    };

                    // The lambda builds a fresh message each time it is invoked, because a resend
                    // after a token refresh needs a new HttpRequestMessage and new JSON content;
                    // only the payload object is reused.
                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = JsonContent.Create(payload)
                        };
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        // ReadFromJsonAsync returns null for a JSON null body, and a malformed
                        // body throws into the catch below; either way the caller gets null.
                        return await response.Content.ReadFromJsonAsync<GamePlayer>();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] Accept privacy failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Accept privacy exception: " + ex.Message);
                    return null;
                }
            });
        }

        // POST: api/gameplayer/accept-tos
        // JWT-only PlayerId derived from Player entity.
        public async Task<GamePlayer?> AcceptGameTosAsync(long gameId, DateTime? acceptedAt = null)
        {
            // Same flow as AcceptGamePrivacyAsync against the terms endpoint; its own key prefix
            // lets a privacy call and a terms call for the same game run independently.
            var key = $"{nameof(AcceptGameTosAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/gameplayer/accept-tos";
                    var payload = new GamePlayerAcceptanceRequest
                    {
                        GameId = gameId,
                        AcceptedAt = acceptedAt
                    };

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = JsonContent.Create(payload)
                        };
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadFromJsonAsync<GamePlayer>();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] Accept TOS failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Accept TOS exception: " + ex.Message);
                    return null;
                }
            });
        }

        // POST: api/gameplayer/play-time
        // JWT-only PlayerId derived from Player entity.
        public async Task<GamePlayer?> AddPlayTimeAsync(long gameId, long sessionSeconds, DateTime? endedAt = null)
        {
            // The key includes sessionSeconds, so overlapping reports of 5400 and 600 seconds for
            // game 7 are both sent, while two overlapping reports of 5400 seconds for that game
            // collapse into one request.
            var key = $"{nameof(AddPlayTimeAsync)}_{gameId}_{sessionSeconds}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/gameplayer/play-time";
                    var payload = new GamePlayerPlayTimeRequest
                    {
                        GameId = gameId,
                        SessionSeconds = sessionSeconds,
                        EndedAt = endedAt
                    };

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = JsonContent.Create(payload)
                        };
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadFromJsonAsync<GamePlayer>();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] Record play time failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Record play time exception: " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Accepts two response shapes: a wrapper with an Achievements list, tried first, or a bare
        /// list. If neither yields a list the result is null, as for a non-success status or an
        /// exception; an empty list in either shape is returned as an empty list, not null.
        /// </summary>
        public async Task<List<Achievement>?> FetchAccountAchievementsAsync(string playerId)
        {
            var key = nameof(FetchAccountAchievementsAsync) + "_" + playerId;
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = $"{_baseUrl}/api/achievements/account/{playerId}";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        PathHelper.Log($"[ApiClient] Account achievements unavailable. Status: {response.StatusCode}");
                        return null;
                    }

                    // The body is read once as text so each candidate shape can be tried against
                    // the same string.
                    var json = await response.Content.ReadAsStringAsync();

                    // Prefer AchievementsResponse if the API uses that shape
                    if (TryDeserialize<AchievementsResponse>(json, out var achievementsResponse) &&
                        achievementsResponse?.Achievements != null)
                    {
                        return achievementsResponse.Achievements;
                    }

                    // Fallback to direct list if the API returns one directly
                    if (TryDeserialize<List<Achievement>>(json, out var achievements) && achievements != null)
                    {
                        return achievements;
                    }

                    PathHelper.Log("[ApiClient] Received null or invalid account achievements");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Fetch account achievements exception: " + ex.Message);
                    return null;
                }
            });
        }

        // GET: api/games/{gameId}/player
        // JWT-only PlayerId derived from Player entity.
        public async Task<GamePlayer?> GetGamePlayerAsync(long gameId)
        {
            // A 404 gets its own log line, because it means the player has no record for this game
            // yet, but it still returns null like every other failure, so null stands for both a
            // missing record and an error.
            var key = $"{nameof(GetGamePlayerAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = $"{_baseUrl}/api/games/{gameId}/player";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadFromJsonAsync<GamePlayer>();
                    }

                    // Treat 404 as "not installed / no record" and let callers decide how to seed defaults.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        PathHelper.Log($"[ApiClient] GetGamePlayer returned 404 for GameId {gameId} (likely not installed / no player record yet)");
                        return null;
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] GetGamePlayer failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] GetGamePlayer exception: " + ex.Message);
                    return null;
                }
            });
        }

        // GET: api/players/me
        public async Task<PlayerProfile?> GetPlayerProfileAsync()
        {
            // A fixed key makes all concurrent profile requests share one call. On success a
            // non-null profile is also pushed into _profileDataModel before it is returned; on
            // failure the model keeps whatever it held.
            var key = nameof(GetPlayerProfileAsync);
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/players/me";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        var profile = await response.Content.ReadFromJsonAsync<PlayerProfile>();
                        if (profile != null)
                        {
                            _profileDataModel.SetData(profile);
                        }
                        return profile;
                    }
                    
                    // Handle profile not found or error
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] GetPlayerProfile failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] GetPlayerProfile exception: " + ex.Message);
                    return null;
                }
            });
        }

        // POST: api/gameplayer/play-count
        // JWT-only PlayerId derived from Player entity.
        public async Task<GamePlayer?> IncrementPlayCountAsync(long gameId, DateTime? startedAt = null)
        {
            // Keyed by game id, so overlapping starts for the same game produce a single
            // increment, and the first caller's startedAt is the one sent.
            var key = $"{nameof(IncrementPlayCountAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/gameplayer/play-count";
                    var payload = new GamePlayerPlayCountRequest
                    {
                        GameId = gameId,
                        StartedAt = startedAt
                    };

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = JsonContent.Create(payload)
                        };
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadFromJsonAsync<GamePlayer>();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] Record play count failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Record play count exception: " + ex.Message);
                    return null;
                }
            });
        }

        public async Task<GamePlayer?> UpsertGameInstallAsync(long gameId, DateTime? installedAt = null)
        {
            // Posts to the install endpoint under the same joining, retry and null-on-failure
            // rules as the other game-player calls; overlapping calls for one game send only the
            // first caller's installedAt.
            var key = $"{nameof(UpsertGameInstallAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/gameplayer/install";
                    var payload = new GamePlayerInstallRequest
                    {
                        GameId = gameId,
                        InstalledAt = installedAt
                    };

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = JsonContent.Create(payload)
                        };
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadFromJsonAsync<GamePlayer>();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] Install upsert failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Install upsert exception: " + ex.Message);
                    return null;
                }
            });
        }

        public async Task<AuthResult?> LoginAsync(string username, string password)
        {
            // Keyed by username, so concurrent attempts for the same username share the first
            // attempt's request and its result. Device info is collected for each new attempt and
            // sent with the credentials; the outcome rules are those of MakeAuthRequest.
            var key = "LoginAsync_" + username;
            return await MakeSingleRequestAsync(key, async () =>
            {
                var device = DeviceInfoProvider.GetDeviceInfo();
                var payload = new LoginRequest
                {
                    Username = username,
                    Password = password,
                    DeviceInfo = device
                };

                return await MakeAuthRequest("/api/login", payload);
            });
        }

        public async Task<bool> LogoutAsync()
        {
            // Without a refresh token nothing happens and false is returned, leaving any local
            // session in place. Otherwise the session and profile are cleared before the server
            // call, so the local logout has already happened even when that call fails or times
            // out; true means the server also accepted it.
            const string key = nameof(LogoutAsync);
            return await MakeSingleRequestAsync(key, async () =>
            {
                var refreshToken = _sessionService.RefreshToken;

                if (refreshToken == null)
                {
                    return false;
                }

                // Clean up locally regardless of server response
                _sessionService.EndSession();
                _profileDataModel.SetData(null);

                try
                {
                    var url = _baseUrl + "/api/logout";
                    // Sent without an Authorization header and outside the 401 refresh path, since
                    // the session has just been ended; the refresh token read before EndSession is
                    // the only credential in the request.
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = JsonContent.Create(new
                        {
                            RefreshToken = refreshToken
                        })
                    };

                    using var response = await HttpSendWithDefaultTimeoutAsync(request);
                    if (response != null && response.IsSuccessStatusCode)
                    {
                        return true;
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Logout exception: " + ex.Message);
                    return false;
                }
            });
        }

        public async Task<SessionCredentials?> RefreshTokenAsync()
        {
            // Joins any refresh already in flight, including one started by a 401 retry, because
            // RefreshTokenInternal uses a fixed key; a successful result has already been stored
            // through UpdateSession.
            return await RefreshTokenInternal();
        }

        public async Task<AuthResult?> RegisterAsync(string username, string password, string displayName, DateTime dateOfBirth)
        {
            // Keyed by username like LoginAsync, with the account type fixed in the query string.
            // Only DeviceId is taken from the device info. The date of birth is formatted with the
            // invariant culture as a four-digit year, two-digit month and two-digit day, so
            // neither the machine's locale nor the time of day affects it. On success
            // MakeAuthRequest starts the new session just as for a login.
            var key = "RegisterAsync_" + username;
            return await MakeSingleRequestAsync(key, async () =>
            {
                const string uri = "/api/registration/register?type=BASIC_PROFILE_ACCOUNT";

                var device = DeviceInfoProvider.GetDeviceInfo();
                var payload = new RegistrationRequest
                {
                    Username = username,
                    Password = password,
                    DisplayName = displayName,
                    DateOfBirth = dateOfBirth.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    DeviceId = device.DeviceId
                };

                return await MakeAuthRequest(uri, payload);
            });
        }

        public async Task<APIResponse> RequestPasswordResetAsync(string email)
        {
            // A null, empty or whitespace email throws ArgumentNullException; because the method
            // is async, the exception is carried by the returned task and surfaces when it is
            // awaited, before any request is made.
            if (string.IsNullOrWhiteSpace(email))
            {
                throw new ArgumentNullException(nameof(email));
            }

            // Keyed by email, so repeated submissions while one is in flight send a single reset
            // request.
            var key = $"{nameof(RequestPasswordResetAsync)}_{email}";

            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/forgot-password";
                    var payload = new RenneNo.API.Payloads.ForgotPasswordRequest(email);
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = JsonContent.Create(payload)
                    };

                    // Sent without authentication and without the 401 refresh path. HTTP failures
                    // come back as Error responses from SendWithDefaultTimeoutAsync, so only
                    // exceptions raised outside it, such as while building the content, reach the
                    // catch below.
                    return await SendWithDefaultTimeoutAsync(request);
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Password reset request exception: {ex}");
                    // Turned into an exception response with ResponseCode.Undefined, so the caller
                    // still receives an APIResponse rather than an exception.
                    return CreateExceptionResponse(ex);
                }
            });
        }

        public async Task<APIResponse> ResetPasswordAsync(string token, string newPassword)
        {
            // Both arguments are checked the same way as the email above. The PUT is keyed by the
            // reset token, so concurrent submissions with the same token share one call whatever
            // password each carries.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                throw new ArgumentNullException(nameof(newPassword));
            }

            var key = $"{nameof(ResetPasswordAsync)}_{token}";

            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/reset-password";
                    var payload = new RenneNo.API.Payloads.ResetPasswordRequest(token, newPassword);
                    var request = new HttpRequestMessage(HttpMethod.Put, url)
                    {
                        Content = JsonContent.Create(payload)
                    };

                    return await SendWithDefaultTimeoutAsync(request);
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Password reset exception: {ex}");
                    return CreateExceptionResponse(ex);
                }
            });
        }

        public async Task<bool> SubmitPreAuthTelemetryAsync(Dictionary<string, string> telemetryData)
        {
            // Dictionary does not override GetHashCode, so the key is tied to the dictionary
            // instance: concurrent calls passing the same object share one send, while separate
            // dictionaries with equal contents are sent separately.
            var key = $"{nameof(SubmitPreAuthTelemetryAsync)}_{telemetryData.GetHashCode()}";

            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var device = DeviceInfoProvider.GetDeviceInfo();
                    // The caller's dictionary is modified. deviceId, source and sourceVersion are
                    // written into it, replacing any values the caller set under those names, and
                    // they remain after the call.
                    telemetryData["deviceId"] = device.DeviceId;
                    telemetryData["source"] = "launcher";
                    telemetryData["sourceVersion"] = LauncherBuildInfoProvider.GetCurrent().VersionString;

                    // Every pair is appended to the URL as a query parameter. This call uses no
                    // session token, and the default API deadline.
                    var telemetryUrl = QueryHelpers.AddQueryString(_preAuthTelemetryUrl, telemetryData);
                    
                    using var timeoutCts = new CancellationTokenSource(DefaultApiTimeout);
                    using var request = new HttpRequestMessage(HttpMethod.Get, telemetryUrl);
                    // ResponseHeadersRead lets the call finish once headers arrive; only the
                    // status is used, so the body is never downloaded. Any exception, including
                    // the 60-second timeout, yields false.
                    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
                    
                    return response?.IsSuccessStatusCode == true;
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Pre-auth telemetry exception: {ex.Message}");
                    return false;
                }
            });
        }

        public async Task<bool> SubmitTelemetryAsync(TelemetryEvent telemetryEvent)
        {
            // Sent through the authenticated retry path, so it returns false when no access token
            // is held. The source type is raised to Trusted when both AccountId and PlayerId have
            // text; otherwise the event's own SourceType is kept.
            var key = $"{nameof(SubmitTelemetryAsync)}_{telemetryEvent.GetHashCode()}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var sourceType = telemetryEvent.SourceType;
                    if (!string.IsNullOrWhiteSpace(telemetryEvent.AccountId)
                        && !string.IsNullOrWhiteSpace(telemetryEvent.PlayerId))
                    {
                        sourceType = TelemetrySourceType.Trusted;
                    }

                    var url = _baseUrl + "/api/telemetry";

                    // Enum fields are sent as their integer values, and ClientTimestamp is the UTC
                    // time when this payload is built; a resend after a refresh reuses the same
                    // payload and timestamp.
                    var payload = new
                    {
                        TelemetryType = (int)telemetryEvent.TelemetryType,
                        SourceType = (int)sourceType,
                        AccountId = telemetryEvent.AccountId,
                        PlayerId = telemetryEvent.PlayerId,
                        MetaClass = telemetryEvent.MetaClass,
                        MetaSubClass = telemetryEvent.MetaSubClass,
                        MetaValue = telemetryEvent.MetaValue,
                        Source = "launcher",
                        SourceVersion = LauncherBuildInfoProvider.GetCurrent().VersionString,
                        ClientTimestamp = DateTime.UtcNow
                    };

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = JsonContent.Create(payload)
                        };
                    });

                    if (response == null)
                    {
                        return false;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] Telemetry failed. Status: {response.StatusCode}, Error: {errorContent}");
                    return false;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Telemetry exception: " + ex.Message);
                    return false;
                }
            });
        }

        public async Task<bool> TestConnectionAsync()
        {
            // Probes by fetching the games list through the authenticated path, so true needs a
            // reachable gateway and a token it accepts, possibly after one refresh; the list
            // itself is discarded. A missing access token throws inside and yields false.
            var key = nameof(TestConnectionAsync);
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    PathHelper.Log("[ApiClient] Testing connection...");

                    // Test authentication through Gateway
                    var url = _baseUrl + "/api/games/list";
                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);

                    });

                    if (response == null)
                    {
                        return false;
                    }

                    PathHelper.Log($"[ApiClient] Connection test response: {response.StatusCode}");

                    if (!response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        PathHelper.Log($"[ApiClient] Connection test failed. Status: {response.StatusCode}, Body: {body}");
                    }

                    return response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Connection test exception: " + ex.Message);
                    return false;
                }
            });
        }

        public async Task<APIResponse<PasswordResetTokenState>> ValidatePasswordResetTokenAsync(string token)
        {
            // Maps the server's status string onto PasswordResetTokenState with an exact,
            // case-sensitive match: 'VALID' gives Valid, but 'valid' falls to the default branch,
            // is logged and becomes Undefined. A failed call returns the original result and
            // response code with Undefined as data; its ErrorData is not copied into the new
            // response.
            var key = "ValidatePasswordResetTokenAsync_" + token;
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/validate-reset-token";
                    var payload = new RenneNo.API.Payloads.ValidatePasswordResetTokenRequest(token);
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = JsonContent.Create(payload)
                    };

                    var response = await SendWithDefaultTimeoutAsync<RenneNo.API.Payloads.ValidatePasswordResetTokenResponse>(request);
                    if (response.Succeeded)
                    {
                        PasswordResetTokenState state;
                        // A 204 success carries no Data, so reading Status throws, and the catch
                        // below returns an exception response instead.
                        switch (response.Data.Status)
                        {
                            case "VALID":
                                state = PasswordResetTokenState.Valid;
                                break;
                            case "EXPIRED":
                                state = PasswordResetTokenState.Expired;
                                break;
                            case "INVALID":
                                state = PasswordResetTokenState.Invalid;
                                break;
                            default:
                                PathHelper.Log("[ApiClient] Unhandled password reset token status: " + response.Data.Status);
                                state = PasswordResetTokenState.Undefined;
                                break;
                        }

                        // The new response keeps the original result and code, so a success stays
                        // a success even when the status string was not recognized; only the data
                        // reports Undefined.
                        return new APIResponse<PasswordResetTokenState>(response.Result, response.ResponseCode, state);
                    }
                    
                    return new APIResponse<PasswordResetTokenState>(response.Result, response.ResponseCode, PasswordResetTokenState.Undefined);
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Password reset token validation exception: {ex}");
                    return CreateExceptionResponse<PasswordResetTokenState>(ex);
                }
            });
        }
        #endregion
        // Mark: -- Game Content, Runtime & Metadata API Calls --
        #region M::Game Content, Runtime & Metadata API Calls
        
        public async Task DownloadBuildAsync(string url, string destinationPath, IProgress<DownloadProgressInfo>? progress = null)
        {
            // Keyed by URL and destination, so overlapping downloads of the same build to the same
            // path share one transfer, and only the first caller's progress object receives
            // reports. Each of up to three attempts gets its own two-hour deadline. Timeouts, IO
            // errors, and HTTP errors whose message lacks '404' are retried after 2 s and then 4
            // s. Any exception on the third attempt, and any other exception earlier, deletes the
            // partial file and is rethrown.
            var key = $"{nameof(DownloadBuildAsync)}_{url}_{destinationPath}";

            await MakeSingleRequestAsync(key, async () =>
            {
                const int maxRetries = 3;

                // Each attempt restarts from byte zero: no Range header is sent, and
                // HandleDownloadResponseAsync recreates the file.
                for (var attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        Console.WriteLine($"[ApiClient] Downloading from: {url} (attempt {attempt}/{maxRetries})");

                        // Wall-clock timeout
                        using var timeoutCts = new CancellationTokenSource(DownloadTimeout);

                        // A plain GET of the given URL that carries no session token and never
                        // enters the 401 refresh path.
                        using var request = new HttpRequestMessage(HttpMethod.Get, url);

                        // Do NOT add auth headers — Azure Blob handles access

                        using var response = await _httpClient.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead,
                            timeoutCts.Token);

                        if (response != null)
                        {
                            const int bufferSize = 81920; // 80 KB buffer
                            // The same token is passed on, so the two-hour limit spans both the
                            // header wait and the whole body; ResponseHeadersRead is what lets the
                            // body stream to disk instead of being buffered in memory first.
                            await HandleDownloadResponseAsync(response, destinationPath, bufferSize, progress, timeoutCts.Token);
                            
                            // The value exists only because MakeSingleRequestAsync needs a result
                            // type; DownloadBuildAsync awaits it and discards it.
                            return true;
                        }

                        // If we got null, wait before retrying
                        await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                    }
                    catch (OperationCanceledException) when (attempt < maxRetries)
                    {
                        PathHelper.Log($"[ApiClient] Download timed out on attempt {attempt}, retrying...");
                        // The partial file is deleted before the delay, so a failed attempt does
                        // not leave a truncated build behind even if the process exits while
                        // waiting.
                        TryDeleteFile(destinationPath);
                        await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                    }
                    catch (IOException ioEx) when (attempt < maxRetries)
                    {
                        PathHelper.Log($"[ApiClient] Download IO error on attempt {attempt}: {ioEx.Message}, retrying...");
                        TryDeleteFile(destinationPath);
                        await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                    }
                    catch (HttpRequestException httpEx) when (attempt < maxRetries && !httpEx.Message.Contains("404"))
                    {
                        // The '404' test is made against the message text, which
                        // HandleDownloadResponseAsync builds as 'Download failed with status 404
                        // NotFound...', so a missing build fails at once, while a status such as
                        // 503 is retried.
                        PathHelper.Log($"[ApiClient] Download HTTP error on attempt {attempt}: {httpEx.Message}, retrying...");
                        TryDeleteFile(destinationPath);
                        await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                    }
                    catch (Exception ex)
                    {
                        PathHelper.Log($"[ApiClient] Download exception on attempt {attempt}: {ex.GetType().Name}: {ex.Message}");
                        TryDeleteFile(destinationPath);

                        // Don't retry on final attempt
                        throw;
                    }
                }

                throw new Exception($"Download failed after {maxRetries} attempts");
            });
        }

        public async Task<List<Media>?> FetchMediaAsync(long gameId)
        {
            // Accepts four response shapes, tried in order: a MediaResponse with a Media list, an
            // ApiResponse whose Data is the list, an ApiResponse whose Data is a MediaResponse,
            // and a bare list. The first shape with a non-null list wins, and a shape that parses
            // but has a null list falls through to the next. If none match, or the call fails, the
            // result is null.
            var key = $"{nameof(FetchMediaAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = $"{_baseUrl}/api/games/{gameId}/media";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        PathHelper.Log($"[ApiClient] Failed to fetch media. Status: {response.StatusCode}");
                        return null;
                    }

                    var json = await response.Content.ReadAsStringAsync();

                    // Try legacy model
                    if (TryDeserialize<MediaResponse>(json, out var mediaResponse))
                    {
                        if (mediaResponse?.Media != null)
                        {
                            Console.WriteLine($"[ApiClient] ✅ Successfully fetched {mediaResponse.Media.Count} media items for game {gameId}");
                            return mediaResponse.Media;
                        }
                    }

                    // Try ApiResponse wrapper with List<Media>
                    if (TryDeserialize<ApiResponse<List<Media>>>(json, out var apiMediaList) && apiMediaList?.Data != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {apiMediaList.Data.Count} media items for game {gameId} (api response)");
                        return apiMediaList.Data;
                    }

                    // Try ApiResponse wrapper with MediaResponse
                    if (TryDeserialize<ApiResponse<MediaResponse>>(json, out var apiMedia) &&
                        apiMedia?.Data?.Media != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {apiMedia.Data.Media.Count} media items for game {gameId} (api response wrapper)");
                        return apiMedia.Data.Media;
                    }

                    // Try direct list
                    if (TryDeserialize<List<Media>>(json, out var mediaList) && mediaList != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {mediaList.Count} media items for game {gameId} (direct list)");
                        return mediaList;
                    }

                    PathHelper.Log("[ApiClient] Received null or invalid media");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Fetch media exception: " + ex.Message);
                    return null;
                }
            });
        }

        public async Task<List<Notification>?> FetchNotificationsAsync(long gameId)
        {
            // Same four-shape fallback as FetchMediaAsync, using the Notifications property;
            // success counts are printed to the console, while failures go to PathHelper.Log.
            var key = $"{nameof(FetchNotificationsAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = $"{_baseUrl}/api/games/{gameId}/notifications";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        PathHelper.Log($"[ApiClient] Failed to fetch notifications. Status: {response.StatusCode}");
                        return null;
                    }

                    var json = await response.Content.ReadAsStringAsync();

                    // Try legacy model
                    if (TryDeserialize<NotificationsResponse>(json, out var notificationsResponse))
                    {
                        if (notificationsResponse?.Notifications != null)
                        {
                            Console.WriteLine($"[ApiClient] ✅ Successfully fetched {notificationsResponse.Notifications.Count} notifications for game {gameId}");
                            return notificationsResponse.Notifications;
                        }
                    }

                    // Try ApiResponse wrapper with List<Notification>
                    if (TryDeserialize<ApiResponse<List<Notification>>>(json, out var apiNotificationList) &&
                        apiNotificationList?.Data != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {apiNotificationList.Data.Count} notifications for game {gameId} (api response)");
                        return apiNotificationList.Data;
                    }

                    // Try ApiResponse wrapper with NotificationsResponse
                    if (TryDeserialize<ApiResponse<NotificationsResponse>>(json, out var apiNotifications) &&
                        apiNotifications?.Data?.Notifications != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {apiNotifications.Data.Notifications.Count} notifications for game {gameId} (api response wrapper)");
                        return apiNotifications.Data.Notifications;
                    }

                    // Try direct list
                    if (TryDeserialize<List<Notification>>(json, out var notificationList) &&
                        notificationList != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {notificationList.Count} notifications for game {gameId} (direct list)");
                        return notificationList;
                    }

                    PathHelper.Log("[ApiClient] Received null or invalid notifications");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Fetch notifications exception: " + ex.Message);
                    return null;
                }
            });
        }

        public async Task<List<Review>?> FetchReviewsAsync(long gameId)
        {
            // Same four-shape fallback, in the numbered order below; an empty list in the first
            // matching shape is returned as it is, since only a null list moves on to the next
            // shape.
            var key = $"{nameof(FetchReviewsAsync)}_{gameId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = $"{_baseUrl}/api/games/{gameId}/reviews";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        PathHelper.Log($"[ApiClient] Failed to fetch reviews. Status: {response.StatusCode}");
                        return null;
                    }

                    var json = await response.Content.ReadAsStringAsync();

                    // 1) Try legacy wrapper model: ReviewsResponse { Reviews: [...] }
                    if (TryDeserialize<ReviewsResponse>(json, out var reviewsResponse))
                    {
                        if (reviewsResponse?.Reviews != null)
                        {
                            Console.WriteLine($"[ApiClient] ✅ Successfully fetched {reviewsResponse.Reviews.Count} reviews for game {gameId}");
                            return reviewsResponse.Reviews;
                        }
                    }

                    // 2) Server may wrap in APIResponse<List<Review>> { Data = [...] }
                    if (TryDeserialize<ApiResponse<List<Review>>>(json, out var apiReviewList) &&
                        apiReviewList?.Data != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {apiReviewList.Data.Count} reviews for game {gameId} (api response)");
                        return apiReviewList.Data;
                    }

                    // 3) If the API already uses APIResponse<ReviewsResponse>, handle that too
                    if (TryDeserialize<ApiResponse<ReviewsResponse>>(json, out var apiReviews) &&
                        apiReviews?.Data?.Reviews != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {apiReviews.Data.Reviews.Count} reviews for game {gameId} (api response wrapper)");
                        return apiReviews.Data.Reviews;
                    }

                    // 4) Server may return a plain List<Review>
                    if (TryDeserialize<List<Review>>(json, out var reviewList) && reviewList != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched {reviewList.Count} reviews for game {gameId} (direct list)");
                        return reviewList;
                    }

                    PathHelper.Log("[ApiClient] Received null or invalid reviews");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Fetch reviews exception: " + ex.Message);
                    return null;
                }
            });
        }

        public async Task<GameMetadata?> GetLauncherMetadataAsync()
        {
            // Tries a bare GameMetadata first but accepts it only with a GameId above zero, so a
            // body that deserializes without an id moves on to the wrapper checks. Next comes an
            // ApiResponse holding one GameMetadata, then an ApiResponse holding a list, from which
            // the first entry is taken; an empty list gives null.
            var key = nameof(GetLauncherMetadataAsync);
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/games/system";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        PathHelper.Log($"[ApiClient] Failed to fetch Launcher metadata. Status: {response.StatusCode}");
                        return null;
                    }

                    var json = await response.Content.ReadAsStringAsync();

                    if (TryDeserialize<GameMetadata>(json, out var directSystemMetadata) &&
                        directSystemMetadata is { GameId: > 0 })
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched Launcher metadata: {directSystemMetadata.Name} (ID: {directSystemMetadata.GameId})");
                        return directSystemMetadata;
                    }

                    if (TryDeserialize<ApiResponse<GameMetadata>>(json, out var apiSystemMetadata) &&
                        apiSystemMetadata?.Data != null)
                    {
                        Console.WriteLine($"[ApiClient] ✅ Successfully fetched Launcher metadata: {apiSystemMetadata.Data.Name} (ID: {apiSystemMetadata.Data.GameId}) (api response)");
                        return apiSystemMetadata.Data;
                    }

                    if (TryDeserialize<ApiResponse<List<GameMetadata>>>(json, out var systemMetadataWrapper) &&
                        systemMetadataWrapper?.Data != null)
                    {
                        var metadata = systemMetadataWrapper.Data.FirstOrDefault();
                        if (metadata != null)
                        {
                            Console.WriteLine($"[ApiClient] ✅ Successfully fetched Launcher metadata: {metadata.Name} (ID: {metadata.GameId}) (api list response)");
                            return metadata;
                        }
                    }

                    PathHelper.Log("[ApiClient] Failed to deserialize Launcher metadata");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log("[ApiClient] Failed to get Launcher metadata: " + ex.Message);
                    return null;
                }
            });
        }

        public async Task<Zaltatec.API.APIResponse<List<GameMetadata>>?> FetchAvailableGamesAsync()
        {
            // Uses the typed request path, so failures keep their response code and ErrorData
            // instead of collapsing to null. A failed call is rewrapped with its ErrorData when
            // present. A success without Data or Games returns a success response carrying no
            // list. Otherwise only entries whose EntityType is Content are kept, so a catalog of
            // three content games plus one entry of another type returns three.
            var key = nameof(FetchAvailableGamesAsync);
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = _baseUrl + "/api/games/list";

                    var apiResponse = await MakeAuthenticatedRequestWithRetry<GameListResponse>(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (!apiResponse.Succeeded)
                    {
                        // The rewrap is needed because the call returns
                        // APIResponse<GameListResponse>, while this method must return
                        // APIResponse<List<GameMetadata>>.
                        return apiResponse.ErrorData != null
                            ? new Zaltatec.API.APIResponse<List<GameMetadata>>(apiResponse.Result, apiResponse.ResponseCode, apiResponse.ErrorData)
                            : new Zaltatec.API.APIResponse<List<GameMetadata>>(apiResponse.Result, apiResponse.ResponseCode);
                    }

                    if (apiResponse.Data == null || apiResponse.Data.Games == null)
                    {
                        return new Zaltatec.API.APIResponse<List<GameMetadata>>(apiResponse.Result, apiResponse.ResponseCode);
                    }

                    var games = apiResponse.Data.Games
                        .Where(g => g.EntityType == GameEntityType.Content)
                        .ToList();

                    return new Zaltatec.API.APIResponse<List<GameMetadata>>(apiResponse.Result, apiResponse.ResponseCode, games);
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Fetch available games exception: {ex}");
                    // Exceptions, including a missing access token thrown from
                    // CreateAuthenticatedRequest, become an exception response rather than null.
                    return CreateExceptionResponse<List<GameMetadata>>(ex);
                }
            });
        }

        public async Task<GameBuild?> GetBuildByIdAsync(long buildId)
        {
            // Keyed by build id, so overlapping requests for one build share a call. It returns
            // the build record on success and null otherwise; failures log the status and error
            // body, and exceptions log the message and stack trace on separate lines.
            var key = $"{nameof(GetBuildByIdAsync)}_{buildId}";
            return await MakeSingleRequestAsync(key, async () =>
            {
                try
                {
                    var url = $"{_baseUrl}/api/builds/{buildId}";

                    using var response = await MakeAuthenticatedRequestWithRetry(() =>
                    {
                        return new HttpRequestMessage(HttpMethod.Get, url);
                    });

                    if (response == null)
                    {
                        return null;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadFromJsonAsync<GameBuild>();
                    }

                    var errorContent = await response.Content.ReadAsStringAsync();
                    PathHelper.Log($"[ApiClient] Get build {buildId} failed. Status: {response.StatusCode}");
                    PathHelper.Log($"[ApiClient] Error response: {errorContent}");
                    return null;
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[ApiClient] Get build {buildId} exception: {ex.Message}");
                    PathHelper.Log($"[ApiClient] Stack trace: {ex.StackTrace}");
                    return null;
                }
            });
        }
        #endregion
    }
}
