/*
 * Exposes an IStringLocalizer as an HTML localizer and sends calls carrying one pluralization
 * argument to the plural lookup.
 */
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.Extensions.Localization;

namespace OrchardCore.Localization.PortableObject;

/// <summary>
/// Skips localization extraction
/// </summary>
[SkipLocalizationExtraction]
public class PortableObjectHtmlLocalizer : HtmlLocalizer
{
    private readonly IStringLocalizer _localizer;

    public PortableObjectHtmlLocalizer(IStringLocalizer localizer) : base(localizer)
    {
        _localizer = localizer;
    }

    public override LocalizedHtmlString this[string name]
        => ToHtmlString(_localizer[name]);

    public override LocalizedHtmlString this[string name, params object[] arguments]
    {
        get
        {
            // Plural lookup is used only when exactly one argument is given and it is a
            // PluralizationArgument; otherwise the arguments are formatted as ordinary values.
            if (_localizer is IPluralStringLocalizer pluralLocalizer &&
                arguments.Length == 1 && arguments[0] is PluralizationArgument)
            {
                // The arguments returned alongside the translation are the ones used for
                // formatting, not the caller's originals.
                var (localized, normalized) = pluralLocalizer.GetTranslation(name, arguments);

                return ToHtmlString(localized, normalized);
            }

            return ToHtmlString(_localizer[name], arguments);
        }
    }
}
