/*
 * Cancelable arguments holding a sentinel header with this path and the other path;
 * ExceptionEventArgs extends them.
 */
using System.ComponentModel;

using Pelvazo.Sentinel;

namespace Pelvazo.Events;

public class UnknownEventArgs(SentinelHeader sentinelHeader, string thisPath, string otherPath) : CancelEventArgs
{
	public string ThisPath { get; } = thisPath;
	public string OtherPath { get; } = otherPath;
	public SentinelHeader Header { get; } = sentinelHeader;
}
