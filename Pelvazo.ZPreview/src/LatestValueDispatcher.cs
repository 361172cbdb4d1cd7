namespace Pelvazo.ZPreview;

/// <summary>
/// Hands values from background threads to one consumer, keeping only the latest: values that
/// arrive before the consumer reads replace each other, so a burst needs one dispatch.
/// </summary>
public sealed class LatestValueDispatcher<T>
{
    private readonly object _lock = new();
    private T _value = default!;
    private bool _hasValue;
    private bool _dispatchScheduled;

    /// <summary>
    /// Stores the value. True means no dispatch was scheduled, so the caller must post one that
    /// reads the value with Dequeue.
    /// </summary>
    public bool Enqueue(T value)
    {
        lock (_lock)
        {
            _value = value;
            _hasValue = true;
            if (_dispatchScheduled)
                return false;

            _dispatchScheduled = true;
            return true;
        }
    }

    public T Dequeue()
    {
        lock (_lock)
        {
            _hasValue = false;
            return _value;
        }
    }

    /// <summary>
    /// True while a value waits for the running dispatch. False ends that dispatch, so the next
    /// Enqueue schedules a new one.
    /// </summary>
    public bool HasScheduledDispatch
    {
        get
        {
            lock (_lock)
            {
                _dispatchScheduled = _hasValue;
                return _dispatchScheduled;
            }
        }
    }
}
