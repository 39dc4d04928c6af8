/*
 * Turns away POST requests whose form has a non-empty value in the honeypot field, answering with
 * a redirect to the same URL without calling the next middleware; other requests pass through.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace NortaTia.Middlewares;

public class HoneyPotMiddleware
{
    private RequestDelegate _next;
    public const string HoneyPotName = "validNamePotBrivonor";

    public HoneyPotMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        if (HttpMethods.IsPost(context.Request.Method))
        {
            var honeyPotReached = false;
            try
            {
                // Reading Form throws for a body that is not form content, such as JSON; the catch
                // then leaves honeyPotReached false, so such posts go on.
                honeyPotReached = !string.IsNullOrEmpty(context.Request.Form[HoneyPotName].FirstOrDefault());
            }
            catch
            {
                // ignored
            }

            if (honeyPotReached)
            {
                context.Response.Redirect(context.Request.GetDisplayUrl());
                return;
            }

            await _next(context);
        }
        else
        {
            await _next(context);
        }
    }
}
