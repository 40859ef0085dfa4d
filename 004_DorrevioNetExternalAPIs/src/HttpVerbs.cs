namespace Dorrevio.Net.ExternalAPIs
{
    /// <summary>
    /// HTTP methods of a ServiceRequest; the name is sent as the request method.
    /// </summary>
    public enum HttpVerbs
    {
        GET,
        POST,
        PUT,
        DELETE,
        HEAD
    }
}
