/*
 * Declares the handler signature for events carrying CommandEventArgs.
 */
namespace Pelvazo.Events;

public delegate void CommandEventHandler(object sender, CommandEventArgs e);
