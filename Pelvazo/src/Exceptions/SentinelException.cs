using System;

namespace Pelvazo.Exceptions;

/// <summary>
/// A sentinel record that cannot be read, such as a header of an unsupported layout.
/// </summary>
public class SentinelException(string message) : Exception(message)
{
}
