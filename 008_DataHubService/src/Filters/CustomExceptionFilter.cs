using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace DataHub.Service.Filters
{
    /// <summary>
    /// Logs an exception of an action and answers with its message: 400 for bad input
    /// (missing or malformed values), 500 for everything else.
    /// </summary>
    public class CustomExceptionFilter : IExceptionFilter
    {
        private readonly ILogger<CustomExceptionFilter> _Logger;

        public CustomExceptionFilter(ILogger<CustomExceptionFilter> logger)
        {
            _Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void OnException(ExceptionContext context)
        {
            var exception = context.Exception;
            _Logger.LogError(exception, $"{context.ActionDescriptor.DisplayName}: {exception.Message}");

            var statusCode = exception is ArgumentException or FormatException
                ? StatusCodes.Status400BadRequest
                : StatusCodes.Status500InternalServerError;

            context.Result = new ObjectResult(exception.Message) { StatusCode = statusCode };
            context.ExceptionHandled = true;
        }
    }
}
