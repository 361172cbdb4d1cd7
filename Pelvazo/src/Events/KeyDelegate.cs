/*
 * Declares the handler signature for events carrying KeyEventArgs.
 */
namespace Pelvazo.Events;

public delegate void KeyEventHandler(object sender, KeyEventArgs e);
