/*
 * Tests the anti-forgery setup end to end against the example app. One shared client loads the
 * home page to scrape the hidden token, and that same response stores the cookie. The client then
 * posts forms with or without the token and the honey-pot field. A failed check must answer with a
 * redirect back to the home page. Other tests build the tag helper and the options directly.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NortaTia.Extensions;
using NortaTia.TagHelpers;
using Xunit;

namespace NortaTia.Tests;

public class AntiForgeryTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Redirects are not followed, so a rejected post shows up as the raw 302 and its Location
    /// header. The client keeps cookies between requests, which the token check relies on.
    /// </summary>
    private readonly HttpClient _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Pulls the token from the hidden input in the rendered form. The GET that returns it also
    /// sets the cookie the token is checked against.
    /// </summary>
    private async Task<string> PageToken() =>
        Regex.Match(await _client.GetStringAsync("/"), "name=\"validNameAntiBrivonor\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    private Task<HttpResponseMessage> Post(Dictionary<string, string> fields) => _client.PostAsync("/", new FormUrlEncodedContent(fields));

    private static void AssertRedirectedBack(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Every post in these tests goes to the root, so a rejected one must point back there.
        Assert.Equal("http://localhost/", response.Headers.Location?.ToString());
    }

    [Fact]
    public async Task FormGetsTokenAndHoneyPotAndResponseSetsCookie()
    {
        var response = await _client.GetAsync("/");
        var page = await response.Content.ReadAsStringAsync();

        Assert.Matches("<input name=\"validNameAntiBrivonor\" type=\"hidden\" value=\"[^\"]+\" />", page);
        // The honey-pot is a text input hidden by inline style, so a person leaves it empty while
        // a form-filling bot may not.
        Assert.Contains("name=\"validNamePotBrivonor\" style=\"width:0; height:0;visibility:hidden;\" type=\"text\" value=\"\"", page);
        var cookie = Assert.Single(response.Headers.GetValues("Set-Cookie"));
        Assert.StartsWith("AntiForgery=", cookie);
        Assert.Contains("; path=/;", cookie);
        Assert.Contains("; samesite=strict", cookie);
    }

    [Fact]
    public void FormKeepsItsOwnAction()
    {
        // Builds the tag helper directly to check that it appends the honey-pot to PostContent and
        // leaves an existing action attribute as it was.
        var helper = new HoneyPotFormTagHelper(factory.Services.GetRequiredService<IHtmlGenerator>());
        var output = new TagHelperOutput("form", new TagHelperAttributeList { { "action", "/Home/Index" } },
            (_, _) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent()));
        helper.Process(new TagHelperContext(new TagHelperAttributeList(), new Dictionary<object, object>(), "form"), output);

        Assert.Equal("/Home/Index", output.Attributes["action"]?.Value);
        Assert.Contains("validNamePotBrivonor", output.PostContent.GetContent());
    }

    [Fact]
    public async Task PostWithTokenAndEmptyHoneyPotPasses()
    {
        var token = await PageToken();
        var response = await Post(new() { ["message"] = "hello", ["validNameAntiBrivonor"] = token, ["validNamePotBrivonor"] = "" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("hello", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PostWithoutTokenIsRedirectedBack()
    {
        // Fetched only so the client holds the cookie, which makes the missing form token the only
        // reason for rejection.
        await PageToken();
        AssertRedirectedBack(await Post(new() { ["message"] = "hello" }));
    }

    [Fact]
    public async Task PostWithFilledHoneyPotIsRedirectedBack()
    {
        var token = await PageToken();
        AssertRedirectedBack(await Post(new() { ["message"] = "hello", ["validNameAntiBrivonor"] = token, ["validNamePotBrivonor"] = "bot" }));
    }

    [Fact]
    public async Task TokenInHeaderIsAccepted()
    {
        var token = await PageToken();
        var request = new HttpRequestMessage(HttpMethod.Post, "/") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["message"] = "hi" }) };
        // The token may come in this header instead of a form field. The honey-pot field is absent
        // here too, and the post still succeeds.
        request.Headers.Add("X-CSRF-TOKEN", token);
        var response = await _client.SendAsync(request);

        Assert.Equal("hi", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void BasePathNamesCookieAndSetsItsPath()
    {
        var services = new ServiceCollection();
        // With base path /shop, the cookie becomes shop_AntiForgery scoped to /shop, rather than
        // AntiForgery on / as in the example app.
        services.ConfigureAntiForgery(TimeSpan.FromHours(1), "localhost", CookieSecurePolicy.Always, "/shop");
        var cookie = services.BuildServiceProvider().GetRequiredService<IOptions<AntiforgeryOptions>>().Value.Cookie;

        Assert.Equal("shop_AntiForgery", cookie.Name);
        Assert.Equal("/shop", cookie.Path);
    }
}
