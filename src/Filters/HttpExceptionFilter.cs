using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Alessandria.Filters;

/// <summary>
/// An HttpException thrown by an action reaches the caller as its status code and message.
/// </summary>
public class HttpExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        if (context.Exception is HttpException httpException)
        {
            context.Result = new ContentResult
            {
                StatusCode = (int)httpException.StatusCode,
                Content = httpException.Message,
                ContentType = "text/plain"
            };
            context.ExceptionHandled = true;
        }
    }
}
