/*
 * Declares the handler signature for events carrying UnknownEventArgs.
 */
namespace Pelvazo.Events;

public delegate void UnknownEventHandler(object sender, UnknownEventArgs e);
