/*
 * Immutable language choice: code, native name and default culture.
 */
namespace CalreZo.Services;

public sealed record LanguageOption(string Code, string NativeName, string DefaultCulture);
