/*
 * One telemetry record: its type and source, account and player ids, two numeric meta classes and
 * a text value.
 */
namespace RenneNo.Models;

public class TelemetryEvent
{
    public TelemetryType TelemetryType { get; set; }
    public TelemetrySourceType SourceType { get; set; }
    public string? AccountId { get; set; }
    public string? PlayerId { get; set; }
    public long MetaClass { get; set; }
    public long MetaSubClass { get; set; }
    public string? MetaValue { get; set; }
}
