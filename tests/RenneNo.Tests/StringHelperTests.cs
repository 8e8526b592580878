/*
 * Checks the text StringHelper gives for each installation state and how it formats remaining
 * time.
 */
using RenneNo.Data.Runtime;
using RenneNo.Services;

namespace RenneNo.Tests;

public class StringHelperTests
{
    /// <summary>
    /// Full download progress reads as finalizing, and 0.426 rounds to 43%. A known remaining time
    /// is appended in brackets. Installing and RemovingExisting show fixed text, and an error
    /// without a message gets a generic line. Installed shows nothing.
    /// </summary>
    [Theory]
    [InlineData(GameInstallationState.Downloading, 1.0, null, null, "Finalizing download...")]
    [InlineData(GameInstallationState.Downloading, 0.426, null, null, "Downloading... 43%")]
    [InlineData(GameInstallationState.Downloading, 0.5, 90.0, null, "Downloading... 50% (1m 30s remaining)")]
    [InlineData(GameInstallationState.Installing, 0.0, null, null, "Preparing installation...")]
    [InlineData(GameInstallationState.RemovingExisting, 0.0, null, null, "Removing existing installation...")]
    [InlineData(GameInstallationState.Extracting, 0.25, null, null, "Extracting... 25%")]
    [InlineData(GameInstallationState.Copying, 0.75, null, null, "Copying... 75%")]
    [InlineData(GameInstallationState.InstallationError, 0.0, null, "disk full", "Error: disk full")]
    [InlineData(GameInstallationState.InstallationError, 0.0, null, null, "An unknown error occurred.")]
    [InlineData(GameInstallationState.Installed, 0.0, null, null, "")]
    public void InstallationStatusPerState(GameInstallationState state, double progress, double? secondsLeft, string? error, string expected)
    {
        var data = new RuntimeGameInstallationData(state)
        {
            InstallationProgress = progress,
            InstallationTimeRemaining = secondsLeft is double s ? TimeSpan.FromSeconds(s) : null,
            InstallationError = error,
        };

        Assert.Equal(expected, StringHelper.FormatGameInstallationStatus(data));
    }

    /// <summary>
    /// Null and negative spans give an empty string, and 0.3 s shows as "1s". Only the two largest
    /// units are shown, so 3h 5m 59s drops its seconds and 29h 40m becomes "1d 5h".
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData(-5.0, "")]
    [InlineData(0.3, "1s")]
    [InlineData(90.0, "1m 30s")]
    [InlineData(3 * 3600 + 5 * 60 + 59.0, "3h 5m")]
    [InlineData(29 * 3600 + 40 * 60.0, "1d 5h")]
    public void TimeSpanShowsTheTwoLargestUnits(double? seconds, string expected)
    {
        Assert.Equal(expected, StringHelper.FormatTimeSpan(seconds is double s ? TimeSpan.FromSeconds(s) : null));
    }
}
