#nullable enable
#pragma warning disable

namespace Microsoft.Extensions.Validation.Embedded;

/// <summary>
/// Indicates that a type has validation generation.
/// </summary>
[global::System.AttributeUsage(global::System.AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : global::System.Attribute
{
}

#pragma warning restore
#nullable restore
