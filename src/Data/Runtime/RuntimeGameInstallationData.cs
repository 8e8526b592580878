/*
 * Holds a game's installation state, progress, estimated time remaining and error text; each
 * setter queues a coalesced Changed event only when the value actually differs.
 */
namespace RenneNo.Data.Runtime;

public class RuntimeGameInstallationData : ObservableData
{
    /// <summary>
    /// The initial state is written to the field directly, so construction queues no Changed event.
    /// </summary>
    public RuntimeGameInstallationData(GameInstallationState initialState) => _installationState = initialState;

	private string? _installationError;
	public string? InstallationError
	{
		get => _installationError;
		set { if (_installationError != value) { _installationError = value; QueueChangedEvent(); } }
	}

	private double _installationProgress;
	public double InstallationProgress
	{
		get => _installationProgress;
		// Exact double comparison means any progress difference, however small, queues an event.
		set { if (_installationProgress != value) { _installationProgress = value; QueueChangedEvent(); } }
	}

	private GameInstallationState _installationState;
	public GameInstallationState InstallationState
	{
		get => _installationState;
		set { if (_installationState != value) { _installationState = value; QueueChangedEvent(); } }
	}

	private TimeSpan? _installationTimeRemaining;
	public TimeSpan? InstallationTimeRemaining
	{
		get => _installationTimeRemaining;
		set { if (_installationTimeRemaining != value) { _installationTimeRemaining = value; QueueChangedEvent(); } }
	}
}
