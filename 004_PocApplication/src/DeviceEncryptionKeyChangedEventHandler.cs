/*
 * Event-handler signature that takes a sender and DeviceEncryptionKeyChangedEventArgs.
 */
namespace PocApplication
{
    internal delegate void DeviceEncryptionKeyChangedEventHandler(object sender, DeviceEncryptionKeyChangedEventArgs e);
}
