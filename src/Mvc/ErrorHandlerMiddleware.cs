/*
 * Catches any exception thrown further down the ASP.NET Core pipeline, logs it, and replaces the
 * response with a JSON error body. The body carries an error code and the exception message.
 * Status 400 is used for every exception type.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using EvreTix.Core.Common.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace EvreTix.Core.Common.Mvc
{
    public class ErrorHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<ErrorHandlerMiddleware> _logger;

        public ErrorHandlerMiddleware(RequestDelegate next, ILogger<ErrorHandlerMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }
        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Everything after this middleware runs inside the try, so it must be registered
                // early to cover the rest of the pipeline.
                await _next(context);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                await HandleErrorAsync(context, exception);
            }
        }

        private static Task HandleErrorAsync(HttpContext context, Exception exception)
        {
            var code = "error";
            // Never changed below, so all caught exceptions, including unexpected ones, produce
            // 400.
            var statusCode = HttpStatusCode.BadRequest;
            var result = string.Empty;

            switch (exception)
            {
                // Only SkException supplies its own code; any other exception keeps the default
                // "error".
                case SkException skException:
                    {
                        code = skException.Code;
                        break;
                    }
            }

            // Example: an SkException with Code "not_found" and Message "Missing" writes
            // {"code":"not_found","Message":"Missing"}.
            result = JsonConvert.SerializeObject(new { code, exception.Message });
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = (int)statusCode;

            return context.Response.WriteAsync(result);
        }
    }
}
