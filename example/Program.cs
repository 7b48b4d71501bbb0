/*
 * Builds an HTML localizer over a three-form catalogue and prints four kinds of lookup to the
 * console through Write: a plain entry, an entry whose argument holds markup, one plural entry per
 * count, and a text with no entry.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc.Localization;
using OrchardCore.Localization.PortableObject;

// A Czech catalogue: one form for 1, one for 2 to 4, one for the rest.
var localizer = new PortableObjectHtmlLocalizer(new PortableObjectStringLocalizer(
    "nplurals=3; plural=(n==1) ? 0 : (n>=2 && n<=4) ? 1 : 2;",
    new Dictionary<string, string[]>
    {
        ["Hello"] = ["Ahoj"],
        ["Welcome, {0}"] = ["<b>Vítejte</b>, {0}"],
        ["{0} file"] = ["{0} soubor", "{0} soubory", "{0} souborů"],
    }));

void Write(LocalizedHtmlString text)
{
    text.WriteTo(Console.Out, HtmlEncoder.Default);
    Console.WriteLine();
}

Write(localizer["Hello"]);
Write(localizer["Welcome, {0}", "<script>alert(1)</script>"]);

foreach (var count in new[] { 1, 3, 5 })
{
    // For 3, the rule (n>=2 && n<=4) gives form 1, "{0} soubory", which is formatted with 3 as
    // {0}.
    Write(localizer["{0} file", new PluralizationArgument { Count = count }]);
}

Write(localizer["Not translated"]);
