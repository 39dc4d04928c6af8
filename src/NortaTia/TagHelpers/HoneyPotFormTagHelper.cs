/*
 * Makes forms that get an antiforgery token also carry a honeypot input named
 * HoneyPotMiddleware.HoneyPotName, the field that middleware checks on POST. Process strips
 * asp-action, asp-controller and asp-route-* from the output and lets FormTagHelper render the
 * form. It then appends the input when Antiforgery is true or, if Antiforgery is unset, when
 * GetAntiForgeryDefault returns true.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using NortaTia.Middlewares;

namespace NortaTia.TagHelpers;

/// <summary>
/// <see cref="ITagHelper"/> implementation targeting &lt;form&gt; elements that supports ASP.NET Core MVC
/// controller and action methods, Pages, and routes.
/// </summary>
[HtmlTargetElement("form")]
public class HoneyPotFormTagHelper : FormTagHelper
{
    private const string HtmlActionAttributeName = "action";

    /// <summary>
    /// Creates a new <see cref="HoneyPotFormTagHelper"/>.
    /// </summary>
    /// <param name="generator">The <see cref="IHtmlGenerator"/>.</param>
    public HoneyPotFormTagHelper(IHtmlGenerator generator) : base(generator)
    {
    }

    /// <inheritdoc />
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        output.Attributes.RemoveAll("asp-action");
        output.Attributes.RemoveAll("asp-controller");
        output.Attributes.RemoveAll("asp-route-*");

        base.Process(context, output);

        if (Antiforgery ?? GetAntiForgeryDefault(output))
        {
            // PostContent puts the input inside the form, after its child content.
            output.PostContent.AppendHtml(CreateHoneyPotTag());
        }
    }

    private TagBuilder CreateHoneyPotTag()
    {
        // Zero size, hidden visibility and autocomplete off keep a person from filling the field,
        // so a posted value points to a client that fills every text input.
        return new TagBuilder("input")
        {
            TagRenderMode = TagRenderMode.SelfClosing,
            Attributes =
            {
                { "type", "text" },
                { "autocomplete", "off" },
                { "name", HoneyPotMiddleware.HoneyPotName },
                { "value", "" },
                { "style", "width:0; height:0;visibility:hidden;" }
            }
        };
    }

    /// <summary>
    /// Traced: an empty action with Method null gives false, and Method "get" gives false. An
    /// action "/x" or no action attribute with Method null gives true, as does Method "post".
    /// </summary>
    private bool GetAntiForgeryDefault(TagHelperOutput output)
    {
        if (output.Attributes.TryGetAttribute(HtmlActionAttributeName, out var value))
        {
            string? valueAsString = null;

            // Action values of other types leave valueAsString null and count as empty.
            if (value.Value is HtmlString valueAsHtmlString)
            {
                valueAsString = valueAsHtmlString.ToString();
            }
            else if (value.Value is string valueAsNormalString)
            {
                valueAsString = valueAsNormalString;
            }

            if (string.IsNullOrEmpty(valueAsString))
            {
                if (string.Equals(Method ?? "get", "get", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        if (string.Equals(Method, "get", StringComparison.OrdinalIgnoreCase))
        {
            // "get" from a method / action / route not supported
            return false;
        }

        return true;
    }
}
