namespace TorroZo.Common.ExtensionMethods;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty(this string? value) => !string.IsNullOrEmpty(value);

    /// <summary>True for a null sequence or one with no items.</summary>
    public static bool IsEmpty<T>(this IEnumerable<T>? values) => values == null || !values.Any();
}
