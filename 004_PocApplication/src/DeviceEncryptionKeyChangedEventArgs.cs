/*
 * Empty EventArgs subclass that carries no data beyond signalling the event.
 */
using System;

namespace PocApplication
{
    class DeviceEncryptionKeyChangedEventArgs : EventArgs
    {
	}
}
