/*
 * Turns three exception types thrown by controller actions into 403, 404 or 400 responses whose
 * body holds the exception message in a message property.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>Maps exceptions to status codes in one place.</summary>
public class ExceptionStatusCodeFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? statusCode = context.Exception switch
        {
            UnauthorizedAccessException => StatusCodes.Status403Forbidden,
            NotFoundException => StatusCodes.Status404NotFound,
            OperationValidationException => StatusCodes.Status400BadRequest,
            _ => null
        };
        // Other exceptions stay unhandled and continue to the framework's normal error handling.
        if (statusCode == null) return;
        context.Result = new ObjectResult(new { message = context.Exception.Message }) { StatusCode = statusCode };
        context.ExceptionHandled = true;
    }
}
