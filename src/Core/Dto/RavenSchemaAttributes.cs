using System;

namespace Raven.Core.Dto
{
    /// <summary>
    /// Marks a property to be included in schema generation even if the type is excluded by default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RavenSchemaIncludeAttribute : Attribute { }

    /// <summary>
    /// Marks a property as required in the generated schema.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RavenSchemaRequiredAttribute : Attribute { }

    /// <summary>
    /// Explicitly excludes a property from JSON Schema generation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RavenSchemaIgnoreAttribute : Attribute { }
}
