using Microsoft.Extensions.Localization;

namespace OrchardCore.Localization.PortableObject;

/// <summary>
/// A string localizer that picks the plural form of a text for its arguments.
/// </summary>
public interface IPluralStringLocalizer : IStringLocalizer
{
    /// <summary>
    /// Gives the text picked for the arguments and the arguments to format it with.
    /// </summary>
    (LocalizedString, object[]) GetTranslation(string name, params object[] arguments);
}
