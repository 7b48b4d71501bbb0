/*
 * Renders localizer output through a StringWriter with the default HtmlEncoder and compares the
 * strings. The catalogue text stays as written while format arguments are encoded. The count picks
 * one of three forms and becomes {0}. A missing text returns its own name, flagged as not found.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc.Localization;
using Xunit;

namespace OrchardCore.Localization.PortableObject.Tests;

public class PortableObjectHtmlLocalizerTests
{
    /// <summary>
    /// The rule maps 1 to form 0, 2 through 4 to form 1, and every other count to form 2.
    /// </summary>
    private const string ThreeForms = "nplurals=3; plural=(n==1) ? 0 : (n>=2 && n<=4) ? 1 : 2;";

    private static readonly Dictionary<string, string[]> _translations = new()
    {
        ["Hello"] = ["Ahoj"],
        ["Welcome, {0}"] = ["<b>Vítejte</b>, {0}"],
        ["{0} file in {1}"] = ["{0} soubor v {1}", "{0} soubory v {1}", "{0} souborů v {1}"],
    };

    private static PortableObjectHtmlLocalizer CreateLocalizer(string pluralForms)
        => new(new PortableObjectStringLocalizer(pluralForms, _translations));

    private static string Render(LocalizedHtmlString text)
    {
        using var writer = new StringWriter();
        text.WriteTo(writer, HtmlEncoder.Default);

        return writer.ToString();
    }

    [Fact]
    public void LocalizesTextAndEncodesArguments()
    {
        var localizer = CreateLocalizer(ThreeForms);

        Assert.Equal("Ahoj", Render(localizer["Hello"]));
        // The <b> tags from the translation pass through unchanged, while the <i> tags in the
        // argument come out encoded.
        Assert.Equal("<b>Vítejte</b>, &lt;i&gt;Ana&lt;/i&gt;", Render(localizer["Welcome, {0}", "<i>Ana</i>"]));
    }

    [Fact]
    public void PicksPluralFormForCount()
    {
        var localizer = CreateLocalizer(ThreeForms);

        string Plural(int count)
            => Render(localizer["{0} file in {1}", new PluralizationArgument { Count = count, Arguments = ["<dir>"] }]);

        Assert.Equal("1 soubor v &lt;dir&gt;", Plural(1));
        Assert.Equal("3 soubory v &lt;dir&gt;", Plural(3));
        Assert.Equal("5 souborů v &lt;dir&gt;", Plural(5));

        // No entry exists, so GetForm returns the name itself with resourceNotFound set. It is
        // then formatted with 2 as {0}.
        var missing = localizer["{0} day", new PluralizationArgument { Count = 2 }];

        Assert.True(missing.IsResourceNotFound);
        Assert.Equal("2 day", Render(missing));
    }

    [Fact]
    public void RejectedHeaderUsesFormZero()
    {
        // "nplurals=3" has no plural part, so Parse returns null and the constructor's fallback
        // sends count 5 to form 0.
        var localizer = CreateLocalizer("nplurals=3");

        Assert.Equal("5 soubor v x", Render(localizer["{0} file in {1}", new PluralizationArgument { Count = 5, Arguments = ["x"] }]));
    }
}
