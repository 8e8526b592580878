/*
 * Base class that folds property changes into a single deferred Changed event.
 */
namespace RenneNo.Data;

public abstract class ObservableData
{
    private bool _isDirty = false;

    public event Action? Changed;

    protected async void QueueChangedEvent()
    {
        if (_isDirty) return;

        _isDirty = true;
        // Any further calls before the yield resumes return early, so one event covers them all.
        await Task.Yield();
        _isDirty = false;

        Changed?.Invoke();
    }
}
