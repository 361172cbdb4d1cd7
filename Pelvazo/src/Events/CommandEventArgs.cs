/*
 * Cancelable arguments passing an entry line that handlers may rewrite.
 */
using System.ComponentModel;

using Pelvazo.Enums;

namespace Pelvazo.Events;

public class CommandEventArgs(string entryLine, bool isForMultiple) : CancelEventArgs
{
	public bool IsForMultiple { get; } = isForMultiple;
	public string EntryLine { get; set; } = entryLine;
	/// <summary>
	/// Stays Ignore, the zero value, until a handler sets it.
	/// </summary>
	public CommandResponse Response { get; set; }
}
