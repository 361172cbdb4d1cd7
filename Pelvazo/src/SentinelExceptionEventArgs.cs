/*
 * Wraps an exception as event data, exposed through a read-only property.
 */
using System;

namespace Pelvazo;

public sealed class SentinelExceptionEventArgs : EventArgs
{
    public SentinelExceptionEventArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
