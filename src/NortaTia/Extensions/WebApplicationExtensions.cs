/*
 * Adds AntiForgeryMiddleware to the pipeline and then, unless useHoneyPot is false,
 * HoneyPotMiddleware, so the token check runs before the honeypot check.
 */
using Microsoft.AspNetCore.Builder;
using NortaTia.Middlewares;

namespace NortaTia.Extensions;

public static class WebApplicationExtensions
{
    public static void AddAntiForgery(this WebApplication app, bool useHoneyPot = true)
    {
        app.UseMiddleware<AntiForgeryMiddleware>();
        
        if (useHoneyPot)
        {
            app.UseMiddleware<HoneyPotMiddleware>();
        }
    }
}
