/*
 * HTTP verbs, naming which method a resource request uses.
 */
namespace PocApplication
{
    public enum ResourceType
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
