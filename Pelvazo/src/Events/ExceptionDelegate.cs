/*
 * Declares the handler signature for events carrying ExceptionEventArgs.
 */
namespace Pelvazo.Events;

public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);
