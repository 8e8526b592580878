/*
 * Turns a game's runtime installation state into one line of status text and renders optional time
 * spans as short two-unit durations. In the Downloading case, the remaining time goes through
 * FormatTimeSpan. When that returns blank, the "remaining" part is dropped, so a missing or
 * non-positive estimate shows only the progress. NotInstalled and any state not listed produce an
 * empty string.
 */
using RenneNo.Data.Runtime;
using System;
using System.Linq;
using System.Text;

namespace RenneNo.Services
{
    public static partial class StringHelper
    {
        public const string EmptyPatchNotes = "<empty>";
        public const string UnknownBuildVersion = "Unknown Build";

        public const string PatchNotesButtonText = "📝 Patch Notes";

        public static string FormatGameInstallationStatus(RuntimeGameInstallationData installationData)
        {
            var sb = new StringBuilder();
            switch (installationData.InstallationState)
            {
                case GameInstallationState.Downloading:
                    // Progress at or above 1 means the download is counted as complete while the
                    // state is still Downloading, so no percentage or estimate is shown.
                    if (installationData.InstallationProgress >= 1)
                    {
                        sb.Append("Finalizing download...");
                    }
                    else
                    {
                        var progress = FormatNumberAsPercent(installationData.InstallationProgress);
                        var remaining = FormatTimeSpan(installationData.InstallationTimeRemaining);
                        // FormatTimeSpan returns empty for null, zero or negative spans, which
                        // picks the shorter message without the time estimate.
                        if (string.IsNullOrWhiteSpace(remaining))
                        {
                            sb.Append($"Downloading... {progress}");
                        }
                        else
                        {
                            sb.Append($"Downloading... {progress} ({remaining} remaining)");
                        }
                    }
                    break;
                case GameInstallationState.Installing:
                    sb.Append("Preparing installation...");
                    break;
                case GameInstallationState.RemovingExisting:
                    sb.Append("Removing existing installation...");
                    break;
                case GameInstallationState.Extracting:
                    sb.Append($"Extracting... {FormatNumberAsPercent(installationData.InstallationProgress)}");
                    break;
                case GameInstallationState.Copying:
                    sb.Append($"Copying... {FormatNumberAsPercent(installationData.InstallationProgress)}");
                    break;
                case GameInstallationState.InstallationError:

                    // A null error gets a generic message so the error state never shows an empty
                    // string.
                    if (installationData.InstallationError is not null)
                    {
                        sb.Append($"Error: {installationData.InstallationError}");
                    }
                    else
                    {
                        sb.Append("An unknown error occurred.");
                    }
                    break;
                case GameInstallationState.NotInstalled:
                default:
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows the largest whole unit plus the next smaller component. For example, 1.5 days
        /// gives "1d 12h" and 90 minutes gives "1h 30m". Any value that is null, zero or negative
        /// becomes an empty string.
        /// </summary>
        public static string FormatTimeSpan(TimeSpan? value)
        {
            if (value is not TimeSpan timeRemaining)
            {
                return string.Empty;
            }

            if (timeRemaining <= TimeSpan.Zero)
            {
                return string.Empty;
            }

            if (timeRemaining.TotalDays >= 1)
            {
                // The cast truncates rather than rounds, so 2.9 days shows as "2d 21h", not "3d".
                return $"{(int)timeRemaining.TotalDays}d {timeRemaining.Hours}h";
            }

            if (timeRemaining.TotalHours >= 1)
            {
                return $"{(int)timeRemaining.TotalHours}h {timeRemaining.Minutes}m";
            }

            if (timeRemaining.TotalMinutes >= 1)
            {
                return $"{(int)timeRemaining.TotalMinutes}m {timeRemaining.Seconds}s";
            }

            // Rounding can turn a value under half a second into 0, and Max raises that to "1s". A
            // value such as 59.6 seconds is below one minute but rounds to "60s".
            var seconds = Math.Max(1, (int)Math.Round(timeRemaining.TotalSeconds));
            return $"{seconds}s";
        }
    }
}
