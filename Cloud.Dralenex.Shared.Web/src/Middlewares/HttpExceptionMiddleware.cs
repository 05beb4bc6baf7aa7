using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using NLog;
using Cloud.Dralenex.Shared.Web.Exceptions;

namespace Cloud.Dralenex.Shared.Web.Middlewares;

/// <summary>
/// Delegate to modify <see cref="HttpException"/> behaivor.
/// </summary>
/// <param name="exception">Original exception.</param>
/// <returns><see cref="HttpException"/> to transform into response.</returns>
public delegate HttpException ExceptionHandler(System.Exception exception);

/// <summary>
/// Extension of <see cref="IApplicationBuilder"/> used for <see cref="HttpExceptionMiddleware"/>.
/// </summary>
public static class HttpExceptionMiddlewareExtensions
{
    /// <summary>
    /// Add a Middleware that intercept exception and transform it into an http response.
    /// </summary>
    /// <param name="application">Http application.</param>
    /// <param name="exceptionHandler">Delegate to transform exception into http responses.</param>
    /// <returns>The app with the Middleware attached.</returns>
    public static IApplicationBuilder UseHttpException(this IApplicationBuilder application, ExceptionHandler exceptionHandler = null)
    {
        return exceptionHandler == null
            ? application.UseMiddleware<HttpExceptionMiddleware>()
            : application.UseMiddleware<HttpExceptionMiddleware>(exceptionHandler);
    }
}

/// <summary>
/// Middleware intercept and transform a <see cref="HttpException"/> into an http response.
/// </summary>
public class HttpExceptionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ExceptionHandler _exceptionHandler;
    private readonly Logger _log = LogManager.GetCurrentClassLogger();

    public HttpExceptionMiddleware(RequestDelegate next, ExceptionHandler exceptionHandler = null)
    {
        _next = next;
        _exceptionHandler = exceptionHandler;
    }

    /// <summary>
    /// Middleware invoke method.
    /// </summary>
    /// <param name="context">Http context.</param>
    /// <returns>Http response.</returns>
    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (System.Exception exception)
        {
            var httpException = exception as HttpException ?? _exceptionHandler?.Invoke(exception);

            // Once the response has started its status can no longer be set: the original error goes on.
            if (httpException == null || context.Response.HasStarted)
            {
                throw;
            }

            await RespondAsync(context, httpException);
        }
    }

    private async Task RespondAsync(HttpContext context, HttpException httpException)
    {
        if (httpException.StatusCode >= 500)
        {
            _log.Error(httpException);
        }
        else
        {
            _log.Warn("{StatusCode} {Method} {Path}: {Message}", httpException.StatusCode, context.Request.Method, context.Request.Path, httpException.Message);
        }

        context.Response.StatusCode = httpException.StatusCode;
        context.Features.Get<IHttpResponseFeature>().ReasonPhrase = httpException.Message;

        if (!context.Response.HasStarted && !string.IsNullOrEmpty(httpException.Message))
        {
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync(httpException.Message);
        }
    }
}
