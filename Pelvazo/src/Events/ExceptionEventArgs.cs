/*
 * Adds an exception to the header and both paths that UnknownEventArgs holds.
 */
using System;

using Pelvazo.Sentinel;

namespace Pelvazo.Events;

public class ExceptionEventArgs(Exception exception, SentinelHeader sentinelHeader, string thisPath, string otherPath)
	: UnknownEventArgs(sentinelHeader, thisPath, otherPath)
{
	public Exception Exception { get; } = exception;
}
