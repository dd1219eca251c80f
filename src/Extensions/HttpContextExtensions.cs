/*
 * Read the session key, API key and auth value of a request, each from a custom header matched
 * case-insensitively and, when that header is absent, from a query-string parameter.
 */
namespace Alessandria.Extensions;

internal static class HttpContextExtensions
{
    public static string? GetSessionKey(this HttpContext httpContext)
    {
        // A missing header yields a default pair whose empty value casts to null, so the ?? below
        // falls back to the query value; several values of one header cast to a single
        // comma-joined string.
        var headerValue = (string?)httpContext.Request.Headers.FirstOrDefault(o => o.Key.Equals("x-alessandria-sessionkey", StringComparison.CurrentCultureIgnoreCase)).Value;
        var paramValue = (string?)httpContext.Request.Query["sessionkey"];

        return headerValue ?? paramValue;
    }

    public static string? GetApiKey(this HttpContext httpContext)
    {
        var headerValue = (string?)httpContext.Request.Headers.FirstOrDefault(o => o.Key.Equals("x-alessandria-apikey", StringComparison.CurrentCultureIgnoreCase)).Value;
        var paramValue = (string?)httpContext.Request.Query["apikey"];

        return headerValue ?? paramValue;
    }
    
    public static string? GetAuth(this HttpContext httpContext)
    {
        var headerValue = (string?)httpContext.Request.Headers.FirstOrDefault(o => o.Key.Equals("x-alessandria-auth", StringComparison.CurrentCultureIgnoreCase)).Value;
        var paramValue = (string?)httpContext.Request.Query["auth"];

        return headerValue ?? paramValue;
    }
}
