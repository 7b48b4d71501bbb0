namespace OrchardCore.Localization.PortableObject;

/// <summary>
/// Maps a count to the index of its plural form.
/// </summary>
public delegate int PluralizationRuleDelegate(int count);
