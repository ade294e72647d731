/*
 * Serves as the endpoint the exception-handling middleware re-executes to. It reads the captured
 * exception from the request features and turns it into a StandardResponse with a status code.
 * When error tracing is active, it also writes an error log whose tracking id replaces the one
 * taken from the request header. The stack trace goes into the response and the log only when the
 * Env setting is not PRD. Error returns a plain problem result instead.
 */
using EvreTix.Core.Common.ErrorTracing;
using EvreTix.Core.Common.Exceptions;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace EvreTix.Core.Common.Controllers
{
    [ApiController]
    [Route("[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ErrorController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly IErrorTracingService _errorTraceService;

        public ErrorController(IConfiguration configuration, IErrorTracingService errorTracingService)
        {
            _configuration = configuration;
            _errorTraceService = errorTracingService;
        }

        [Route("/error-local-development")]
        public async Task<IActionResult> ErrorLocalDevelopment([FromServices] IWebHostEnvironment webHostEnvironment)
        {
            var context = HttpContext.Features.Get<IExceptionHandlerFeature>();
            var environment = _configuration.GetValue<string>("Env");
            string? stackTrace = null;
            // Any Env value other than PRD, including a missing one (null), puts the stack trace
            // in the response.
            if (environment != "PRD")
            {
                stackTrace = context.Error.StackTrace;
            }
            var trackingId = HttpContext.Request.Headers["X-ARS-TraceId"].ToString();

            int status = 0;
            var response = new StandardResponse()
            {
                Success = false,
                StackTrace = stackTrace,
                TraceId = trackingId
            };

            // This is an exact type match, so a subclass of HttpResponseException falls to the
            // else branch and gets 400 with the exception's own message.
            if (context.Error.GetType() == typeof(HttpResponseException))
            {
                status = (int)((HttpResponseException)context.Error.GetBaseException()).Status;
                response.Message = ((HttpResponseException)context.Error.GetBaseException()).ReasonPhrase;
            }
            else
            {
                status = 400;
                response.Message = context.Error.Message;
            }

            if (_errorTraceService.IsActive(null))
            {
                using (StreamReader stream = new StreamReader(HttpContext.Request.Body))
                {
                    // ResponseContent is serialized here, so the logged response carries the
                    // header trace id, not the one set after WriteLog.
                    var errorLog = new ErrorLog()
                    {
                        Message = context.Error.Message,
                        Source = "API",
                        StackTrace = stackTrace,
                        TrackingId = HttpContext.Request.Headers["X-ARS-TraceId"].ToString(),
                        RequestContent = await stream.ReadToEndAsync(),
                        ResponseContent = JsonConvert.SerializeObject(response)
                    };
                    var log = await _errorTraceService.WriteLog(errorLog, null);
                    // If WriteLog returns null, TraceId becomes null instead of keeping the header
                    // value.
                    response.TraceId = log?.TrackingId;
                }
            }

            return StatusCode(status, response);
        }

        [Route("/error")]
        public IActionResult Error()
        {
            // Problem() with no arguments produces a ProblemDetails body with status 500.
            return Problem();
        }
    }
}
