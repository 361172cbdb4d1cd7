/*
 * Cancelable arguments holding a key code and whether Alt was set.
 */
using System.ComponentModel;

namespace Pelvazo.Events;

public class KeyEventArgs(bool alt, byte keyCode) : CancelEventArgs
{
	public bool HasAlt { get; } = alt;
	public byte KeyCode { get; } = keyCode;
}
