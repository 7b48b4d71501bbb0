namespace OrchardCore.Localization.PortableObject;

/// <summary>
/// The count that picks a plural form, and the other format arguments of the text.
/// </summary>
public class PluralizationArgument
{
    public int Count { get; set; }

    public object[] Arguments { get; set; }
}
