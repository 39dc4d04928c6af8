/*
 * Registers ASP.NET Core antiforgery services with a fixed form field name, the X-CSRF-TOKEN
 * header and a strict same-site, essential cookie whose name and path follow an optional base
 * path.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace NortaTia.Extensions;

public static class ServiceCollectionExtensions
{
    public static void ConfigureAntiForgery(this IServiceCollection services, TimeSpan cookieTime,
        string cookieDomain, CookieSecurePolicy cookieSecure, string basePath = "")
    {
        //following documentation from https://learn.microsoft.com/en-us/aspnet/core/security/anti-request-forgery?view=aspnetcore-8.0
        services.AddAntiforgery(options =>
        {
            // Set Cookie properties using CookieBuilder properties†.
            options.FormFieldName = "validNameAntiBrivonor";
            options.HeaderName = "X-CSRF-TOKEN";
            options.SuppressXFrameOptionsHeader = false;
            // Every slash is removed for the prefix: basePath "/shop" gives "shop_AntiForgery"
            // with path "/shop", "/a/b" gives "ab_AntiForgery", and an empty basePath gives
            // "AntiForgery" with path "/".
            options.Cookie.Name = (string.IsNullOrEmpty(basePath) ? "" : basePath.Replace("/", "") + "_") + "AntiForgery";
            options.Cookie.Expiration = cookieTime;
            options.Cookie.Domain = cookieDomain;
            options.Cookie.SecurePolicy = cookieSecure;
            options.Cookie.Path = string.IsNullOrEmpty(basePath) ? "/" : basePath;
            options.Cookie.IsEssential = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
        });
    }
}
