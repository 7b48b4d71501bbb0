using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;

namespace OrchardCore.Localization.PortableObject;

/// <summary>
/// The string localizer of one language's portable-object catalogue: each source text mapped to
/// its translated forms, and the Plural-Forms rule that picks one of them for a count.
/// </summary>
public class PortableObjectStringLocalizer : IPluralStringLocalizer
{
    private readonly PluralizationRuleDelegate _pluralRule;
    private readonly IDictionary<string, string[]> _translations;

    public PortableObjectStringLocalizer(string pluralForms, IDictionary<string, string[]> translations)
    {
        // A header that the parser rejects leaves every count on form 0.
        _pluralRule = PluralFormsParser.Parse(pluralForms) ?? (_ => 0);
        _translations = translations;
    }

    public LocalizedString this[string name]
        => GetForm(name, 0);

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var (translation, formatArguments) = GetTranslation(name, arguments);

            return new LocalizedString(name, string.Format(translation.Value, formatArguments), translation.ResourceNotFound);
        }
    }

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        => _translations.Select(entry => new LocalizedString(entry.Key, entry.Value[0]));

    public (LocalizedString, object[]) GetTranslation(string name, params object[] arguments)
    {
        if (arguments.Length == 1 && arguments[0] is PluralizationArgument pluralArgument)
        {
            // The count is argument {0}, followed by the other arguments of the text.
            var formatArguments = new object[] { pluralArgument.Count }
                .Concat(pluralArgument.Arguments ?? [])
                .ToArray();

            return (GetForm(name, _pluralRule(pluralArgument.Count)), formatArguments);
        }

        return (this[name], arguments);
    }

    // A text with no entry gives back its name.
    private LocalizedString GetForm(string name, int form)
        => _translations.TryGetValue(name, out var forms)
            ? new LocalizedString(name, forms[form])
            : new LocalizedString(name, name, resourceNotFound: true);
}
