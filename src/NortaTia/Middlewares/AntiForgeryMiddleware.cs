/*
 * Checks the antiforgery token of POST requests whose matched endpoint carries
 * ValidateAntiForgeryTokenAttribute. A failed or throwing check answers with a redirect to the
 * request's own URL, and every other request goes on to the next middleware.
 */
using System.Linq;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace NortaTia.Middlewares;

public class AntiForgeryMiddleware
{
    private RequestDelegate _next;
    private readonly IAntiforgery _antiForgery;

    public AntiForgeryMiddleware(RequestDelegate next, IAntiforgery antiForgery)
    {
        _next = next;
        _antiForgery = antiForgery;
    }

    public async Task Invoke(HttpContext context)
    {
        // With no matched endpoint the chain yields null, which is not true, so the request passes
        // unchecked.
        if (context.Features.Get<IEndpointFeature>()?.Endpoint?.Metadata
                .Any(m => m is ValidateAntiForgeryTokenAttribute) == true &&
            HttpMethods.IsPost(context.Request.Method))
        {
            var valid = true;
            try
            {
                valid = await _antiForgery.IsRequestValidAsync(context);
            }
            catch
            {
                valid = false;
            }

            if (!valid)
            {
                // A failed check ends the request here and _next is not called.
                context.Response.Redirect(context.Request.GetDisplayUrl());
                return;
            }
        }
        
        await _next(context);
    }
}
