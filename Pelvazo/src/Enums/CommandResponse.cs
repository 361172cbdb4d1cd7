/*
 * Lists the responses a command handler can set; Ignore is zero.
 */
namespace Pelvazo.Enums;

public enum CommandResponse
{
	Ignore,
	OK = 107,
	Tag = 116,
	Untag = 117,
	SyntaxError = 115,
	Error = 101
}
