using System.Text.Json;

namespace StickyMemo.Services;

public static class JsonElementExtensions
{
    /// <summary>The string property <paramref name="name"/>, or <paramref name="fallback"/> when the element is no object (a body that wasn't JSON is <c>default</c>) or has no such string.</summary>
    public static string GetStringOrDefault(this JsonElement element, string name, string fallback) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : fallback;
}
