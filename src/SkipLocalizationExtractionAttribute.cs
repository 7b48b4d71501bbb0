using System;

namespace OrchardCore.Localization.PortableObject;

/// <summary>
/// Marks a class whose strings are not extracted for localization.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class SkipLocalizationExtractionAttribute : Attribute
{
}
