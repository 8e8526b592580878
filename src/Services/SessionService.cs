/*
 * Keeps the player's session credentials in memory behind a lock and mirrors them to an encrypted
 * file whose name depends on the server environment. The constructor loads that file, migrating an
 * older plain JSON file if that is all that exists, and starts in Unverified or Unauthenticated.
 * StartSession and UpdateSession store and persist the credentials and mark the session
 * Authenticated. EndSession clears both memory and disk, and ValidateSession only promotes the
 * state. Listeners learn of each real change through StateChanged, and disk failures are logged
 * rather than thrown, so the in-memory values change even when the file does not.
 */
using RenneNo.Models;
using RenneNo.Services.States;
using System;
using System.IO;
using System.Threading;

namespace RenneNo.Services
{
    internal class SessionService : ISessionService
    {
        private SessionCredentials? _credentials;
        private SessionState _state;
        /// <summary>
        /// Guards reads and writes of _credentials and _state after construction.
        /// </summary>
        private readonly Lock _lock = new();
        private readonly string _sessionPath;
        private readonly ISecureDataService _secureDataService;

        public event Action<SessionState>? StateChanged;
        public SessionState State
        {
            get { using (_lock.EnterScope()) return _state; }
            private set
            {
                // The event is raised after the lock is released, and only when the value actually
                // changes, so setting Authenticated on an already authenticated session notifies
                // no one.
                var changed = false;
                using (_lock.EnterScope())
                {
                    if (_state != value)
                    {
                        _state = value;
                        changed = true;
                    }
                }
                if (changed)
                    StateChanged?.Invoke(value);
            }
        }
        public bool IsAuthenticated => State == SessionState.Authenticated;
        public string? PlayerId { get { using (_lock.EnterScope()) return _credentials?.PlayerId; } }
        
        public string? AccessToken { get { using (_lock.EnterScope()) return _credentials?.AccessToken; } }

        public string? RefreshToken { get { using(_lock.EnterScope()) return _credentials?.RefreshToken; } }

        public SessionService(AppConfig appConfig, ISecureDataService secureDataService)
        {
            _secureDataService = secureDataService;
            _sessionPath = GetSessionPath(appConfig);
            _credentials = ReadCredentialsFromDisk(_sessionPath);
            // Assigned directly rather than through State, so no StateChanged is raised during
            // construction. A readable session file starts Unverified until the start page verifies it.
            _state = _credentials != null ? SessionState.Unverified : SessionState.Unauthenticated;
        }

        public void EndSession()
        {
            using (_lock.EnterScope())
            {
                // Credentials are cleared before the state change, so StateChanged handlers
                // already see a null PlayerId and null tokens.
                _credentials = null;
            }

            // A failed delete is only logged, so the session still ends in memory and the state
            // still becomes Unauthenticated.
            DeleteCredentialsFromDisk(_sessionPath);

            State = SessionState.Unauthenticated;
        }

        public void StartSession(SessionCredentials credentials)
        {
            using (_lock.EnterScope())
            {
                // Stored before the file write and the state change, so handlers reacting to
                // Authenticated read the new tokens even if writing the file fails.
                _credentials = credentials;
            }

            WriteCredentialsToDisk(credentials, _sessionPath);

            State = SessionState.Authenticated;
        }

        public void UpdateSession(SessionCredentials credentials)
        {
            using (_lock.EnterScope())
            {
                _credentials = credentials;
            }

            WriteCredentialsToDisk(credentials, _sessionPath);

            // Same steps as StartSession. When the session is already Authenticated, the setter
            // raises no StateChanged.
            State = SessionState.Authenticated;
        }

        public void ValidateSession()
        {
            // Promotes an Unverified session loaded from disk without touching the credentials or
            // the file.
            State = SessionState.Authenticated;
        }

        private static string GetSessionPath(AppConfig appConfig)
        {

            var launcherData = PathHelper.GetLauncherDataDirectory();
            string filename = "session";
            // The live west server uses session.dat, and any other server appends its environment
            // id, so an id of qa gives session-qa.dat and each environment's session stays apart.
            if (appConfig.ServerKey != Zaltatec.Client.Core.Data.HostKey.LIVE_WEST)
            {
                var environmentId = appConfig.GetEnvironmentId();
                filename += $"-{environmentId}";
            }
            return Path.Combine(launcherData, $"{filename}.dat");
        }

        private static void DeleteCredentialsFromDisk(string sessionPath)
        {
            try
            {
                if (System.IO.File.Exists(sessionPath))
                {
                    System.IO.File.Delete(sessionPath);
                }
            }
            catch
            {
                PathHelper.Log("Failed to delete credential file.");
            }
        }

        private SessionCredentials? ReadCredentialsFromDisk(string sessionPath)
        {
            if (System.IO.File.Exists(sessionPath))
            {
                try
                {
                    // A decryption or parsing failure lands in the catch below and falls through
                    // to return null, which leaves the service Unauthenticated.
                    var decryptedData = _secureDataService.DecryptStringFromFile(sessionPath);
                    var creds = Json.Deserialize<SessionCredentials>(decryptedData);
                    // Once the encrypted file is readable, a leftover legacy file is removed.
                    // session.json is checked first and session-prod.json only if it is absent, so
                    // one call deletes at most one of them.
                    var legacyPath = sessionPath.Replace(".dat", ".json");
                    if (!File.Exists(legacyPath)) {
                        legacyPath = sessionPath.Replace(".dat", "-prod.json");                        
                    }
                    if (File.Exists(legacyPath))
                    {
                        File.Delete(legacyPath);
                    }
                    return creds;
                }
                catch
                {
                    PathHelper.Log("Failed to read credential file.");
                }
            }
            else
            {
                // Fall back to legacy file
                var legacyPath = sessionPath.Replace(".dat", ".json");
                if (!File.Exists(legacyPath))
                {
                    legacyPath = sessionPath.Replace(".dat", "-prod.json");
                }

                if (File.Exists(legacyPath))
                {
                    PathHelper.Log("Outdated token cache found. Attempting to migrate exisiting data to new system.");

                    // The legacy file is deleted before its contents are parsed, so migration
                    // reads it at most once. A file that cannot be read or parsed is logged and
                    // gives no session.
                    try
                    {
                        var jsonText = File.ReadAllText(legacyPath);
                        File.Delete(legacyPath);
                        var legacyCredentials = Json.Deserialize<SessionCredentials>(jsonText);
                        if (legacyCredentials != null) {
                            // Migrated credentials are rewritten encrypted to the .dat path, so
                            // the next start takes the first branch.
                            WriteCredentialsToDisk(legacyCredentials, sessionPath);
                            return legacyCredentials; 
                        }                                      
                    }
                    catch
                    {
                        PathHelper.Log("Failed to read legacy credential file.");
                    }
                }
            }

            return null;
        }

        private void WriteCredentialsToDisk(SessionCredentials credentials, string sessionPath)
        {
            try
            {
                // Any serialization or encryption error is only logged, so callers keep the
                // in-memory credentials and are not told that the file is stale.
                var plainText = Json.Serialize(credentials);
                _secureDataService.EncryptStringToFile(sessionPath, plainText);
            }
            catch
            {
                PathHelper.Log("Failed to write credential file.");
            }
        }
    }
}
