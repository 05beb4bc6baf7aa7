using System;
using System.Net;

namespace Cloud.Dralenex.Shared.Web.Exceptions;

/// <summary>
/// Exception that can be transformed into an http response using <see cref="Middlewares.HttpExceptionMiddleware"/>.
/// </summary>
public class HttpException : Exception
{
    /// <summary>
    /// Both overload families store an int, so codes missing from HttpStatusCode share one
    /// representation with the enum ones.
    /// </summary>
    private readonly int httpStatusCode;

    /// <summary>
    /// No range check is made; any int, even outside 100 to 599, is stored as given.
    /// </summary>
    public HttpException(int httpStatusCode)
    {
        this.httpStatusCode = httpStatusCode;
    }

    public HttpException(HttpStatusCode httpStatusCode)
    {
        // The cast keeps the enum's numeric value, so HttpStatusCode.NotFound becomes 404.
        this.httpStatusCode = (int)httpStatusCode;
    }

    public HttpException(int httpStatusCode, string message) : base(message)
    {
        this.httpStatusCode = httpStatusCode;
    }

    public HttpException(HttpStatusCode httpStatusCode, string message) : base(message)
    {
        this.httpStatusCode = (int)httpStatusCode;
    }

    public HttpException(int httpStatusCode, string message, Exception inner) : base(message, inner)
    {
        this.httpStatusCode = httpStatusCode;
    }

    public HttpException(HttpStatusCode httpStatusCode, string message, Exception inner) : base(message, inner)
    {
        this.httpStatusCode = (int)httpStatusCode;
    }

    /// <summary>
    /// Gets an integer that represents the http status code linked to the exception.
    /// </summary>
    public int StatusCode => this.httpStatusCode;
}
