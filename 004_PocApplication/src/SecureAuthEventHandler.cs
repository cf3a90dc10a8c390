/*
 * Standard sender-and-args handler signature for events that carry SecureAuthEventArgs.
 */
namespace PocApplication
{
    public delegate void SecureAuthEventHandler(object sender, SecureAuthEventArgs e);
}
