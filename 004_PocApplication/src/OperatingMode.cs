/*
 * The two run modes an app can be in: Production or Development.
 */
namespace PocApplication
{
    public enum OperatingMode
    {
        Production,
        Development
    }
}
