/*
 * Registers MVC and the anti-forgery services, adds the anti-forgery pipeline step, then maps the
 * default Home/Index route.
 */
using NortaTia.Extensions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.ConfigureAntiForgery(TimeSpan.FromHours(1), "localhost", CookieSecurePolicy.SameAsRequest);

var app = builder.Build();
app.AddAntiForgery();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();
