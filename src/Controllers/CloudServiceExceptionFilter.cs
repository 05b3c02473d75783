/*
 * Turns an unhandled action exception into a 503 JSON response carrying its message, but only when
 * a MelriVelClientKeyUnavailableException sits in the exception's inner chain or under an
 * AggregateException; other exceptions pass on untouched.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MelriVel.Services;
namespace MelriVel.Controllers
{
    public class CloudServiceExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            var clientKey = FindOrNull(context.Exception);
            // Leaving ExceptionHandled unset lets the original exception keep propagating.
            if (clientKey == null) return;
            context.Result = new JsonResult(new { error = clientKey.Message }) { StatusCode = 503 };
            context.ExceptionHandled = true;
        }
        private static MelriVelClientKeyUnavailableException? FindOrNull(Exception? exception)
        {
            var depth = 0;
            // Checks at most eight links; an AggregateException ends this walk, and each of its
            // children is searched recursively with a fresh depth count.
            for (var current = exception; current != null && depth < 8; current = current.InnerException, depth++)
            {
                if (current is MelriVelClientKeyUnavailableException clientKey) return clientKey;
                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                    {
                        var found = FindOrNull(inner);
                        if (found != null) return found;
                    }
                    return null;
                }
            }
            return null;
        }
    }
}
