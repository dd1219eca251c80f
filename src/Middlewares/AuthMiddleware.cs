/*
 * Rejects a request with 403 and a short text body unless the user has the service role or
 * supplies a session key that VerifySessionKey accepts. The key comes from the session cookie
 * first, then the session-key header, then the session-key query parameter; the first value that
 * is not null wins. Accepted requests continue down the pipeline. UseSessionKey registers the
 * middleware, and where it sits in the pipeline relative to authentication decides whether the
 * role check sees an authenticated user.
 */
using Cloud.Dralenex.Shared.Shared.Models.Auth;
using Microsoft.AspNetCore.Http;

namespace Alessandria.Middlewares
{
    internal class AuthMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly string _thisApiSecretKey;

        public AuthMiddleware(RequestDelegate next, Models.AlessandriaConfig config)
        {
            _next = next;
            // The secret is read once, when the middleware is constructed.
            _thisApiSecretKey = config.ApiSecretKey;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (context.User.IsInRole(Roles.SERVICE) == false)
            {
                // ?? skips only null values, so an empty cookie hides the header and the query
                // value, and the request fails.
                var encryptedKey = context.Request.Cookies[RequestSignin.SessionKeyName] ??
                              context.Request.Headers["session-key"].FirstOrDefault() ??
                              context.Request.Query["session-key"].FirstOrDefault();

                if (VerifySessionKey(encryptedKey, _thisApiSecretKey, context.Request.Headers, context.Request.Query) == false) 
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;

                    await context.Response.WriteAsync("Forbidden request!");

                    // Returning without calling _next ends the pipeline for this request.
                    return;
                }
            }

            await _next(context);
        }

        /// <summary>
        /// Stand-in for the sign-in service that issues session keys, which is not part of this
        /// program: the only key accepted is this API's own secret key.
        /// </summary>
        private static bool VerifySessionKey(string encryptedKey, string apiSecretKey, IHeaderDictionary headers, IQueryCollection query)
        {
            return !string.IsNullOrEmpty(encryptedKey) && encryptedKey == apiSecretKey;
        }
    }

    public static class AuthMiddlewareExtensions
    {
        /// <summary>
        /// Middleware order matters: only components added after this call are protected by it.
        /// </summary>
        public static IApplicationBuilder UseSessionKey(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<AuthMiddleware>();
        }
    }
}
