namespace RenneNo.Models;

public class DownloadProgressInfo
{
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public double? BytesPerSecond { get; set; }
    public TimeSpan? EstimatedTimeRemaining { get; set; }

    /// <summary>
    /// From 0 to 1; 0 while the total is unknown.
    /// </summary>
    public double Progress => TotalBytes > 0 ? (double)BytesDownloaded / TotalBytes : 0;
}
