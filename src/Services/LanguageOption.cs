using System.Windows;
using System.Windows.Threading;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.Services;

public sealed record LanguageOption(string Code, string NativeName, string DefaultCulture);
