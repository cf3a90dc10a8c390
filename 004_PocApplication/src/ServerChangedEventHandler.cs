/*
 * Handler for server changes; a new address equal to the offline address signals offline mode.
 */
namespace PocApplication
{
    public delegate void ServerChangedEventHandler(object sender, ServerChangedEventArgs e);
}
