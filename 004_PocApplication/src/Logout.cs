/*
 * Callback signature for logging out, saying whether to show login and why.
 */
namespace PocApplication
{
    public delegate void Logout(bool navigateToLogin, string message);
}
