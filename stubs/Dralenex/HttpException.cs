// Stand-in for the maker's shared web library (Cloud.Dralenex.Shared, not served by any registry): only the members this project calls.
using System.Net;

namespace Cloud.Dralenex.Shared.Web.Exceptions;

/// <summary>
/// An error that the start maps to a response with StatusCode and Message. Without a message the
/// status name is used.
/// </summary>
public class HttpException : Exception
{
    public HttpException(HttpStatusCode statusCode, string? message = null)
        : base(message ?? statusCode.ToString())
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
