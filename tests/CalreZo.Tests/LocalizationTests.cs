/*
 * These tests scan the sources under src/ for localisation keys written literally. Calls finds the
 * solution folder, reads each .xaml and .cs file, and yields each key with the call kind and
 * argument count. Arguments cuts a call's argument list at top-level commas. Three checks run on
 * that output: every key has French text, no French Loc.F text uses a placeholder index beyond the
 * arguments passed, and every French key exists in "en" and "nl" with the same placeholders.
 */
using System.Text.RegularExpressions;
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

/// <summary>
/// Chaque clé écrite en toutes lettres dans le code (Loc.T, Loc.F, Loc.Count, Binding [Clé]) doit
/// avoir son texte français. Lit tous les fichiers de src/, y compris ceux encore hors build.
/// Les clés construites à partir d'un préfixe échappent à cette lecture : fr.json les couvre.
/// </summary>
public class LocalizationTests
{
    /// <summary>
    /// Matches "Loc.T(", "Loc.F(" or "Loc.Count(", and also a bare "T(", "F(" or "Count(" not
    /// preceded by a letter, digit, underscore or dot; group 1 is the kind.
    /// </summary>
    private static readonly Regex Call = new(@"(?:\bLoc\.|(?<![\w.]))(T|F|Count)\(");
    /// <summary>
    /// Captures a quoted identifier at the start of the argument or after "?" or ":", so `cond ?
    /// "A" : "B"` yields both A and B. A literal followed by "+" is a prefix and is skipped.
    /// </summary>
    private static readonly Regex Branch = new(@"(?:^|[?:])\s*""(\w+)""(?!\s*\+)");
    /// <summary>
    /// Matches "{Binding [Key]}" and "{Binding Path=[Key]}", capturing the key.
    /// </summary>
    private static readonly Regex XamlKey = new(@"\{Binding\s+(?:Path=)?\[(\w+)\]");

    private static IReadOnlyDictionary<string, string> French => LocalizationManager.Instance.Translations["fr"];

    /// <summary>Appels trouvés : fichier, méthode, clés littérales du premier argument, nombre d'arguments.</summary>
    private static IEnumerable<(string File, string Kind, List<string> Keys, int Args)> Calls()
    {
        // The walk climbs from the test output folder to the folder holding CalreZo.sln; reaching
        // the root without finding it fails the assertion.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "CalreZo.sln"))) dir = dir.Parent;
        Assert.NotNull(dir);
        var src = Path.Combine(dir!.FullName, "src");
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
        {
            // Sorties de build (code généré) écartées : seules les sources comptent.
            if (Path.GetRelativePath(src, file).Split(Path.DirectorySeparatorChar).Any(p => p is "bin" or "obj")) continue;
            var text = File.ReadAllText(file);
            if (file.EndsWith(".xaml"))
                foreach (Match m in XamlKey.Matches(text))
                    yield return (file, "T", new List<string> { m.Groups[1].Value }, 0);
            if (!file.EndsWith(".cs")) continue;
            foreach (Match m in Call.Matches(text))
            {
                // Arguments starts reading just after the opening parenthesis matched by Call.
                var args = Arguments(text, m.Index + m.Length);
                var kind = m.Groups[1].Value;
                // For Count the key is the second argument, and an empty string stands in when
                // there is none, which yields no keys; for T and F it is the first.
                var source = kind == "Count" ? (args.Count > 1 ? args[1] : "") : args[0];
                var keys = Branch.Matches(source).Select(b => b.Groups[1].Value).ToList();
                if (kind == "Count")
                    keys = keys.SelectMany(k => new[] { $"Count_{k}_One", $"Count_{k}_Other" }).ToList();
                // Args counts the arguments after the key: Loc.F("K", a, b) gives 2.
                yield return (file, kind, keys, args.Count - 1);
            }
        }
    }

    /// <summary>Arguments d'un appel, découpés aux virgules de premier niveau (chaînes sautées).</summary>
    private static List<string> Arguments(string text, int start)
    {
        var args = new List<string>();
        // depth counts open brackets inside the call, and from marks where the current argument
        // starts.
        int depth = 0, from = start;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            // A string or character literal is skipped up to its closing quote, and a backslash
            // skips the next character, so commas and brackets inside literals are ignored.
            if (c == '"' || c == '\'')
            {
                for (i++; i < text.Length && text[i] != c; i++)
                    if (text[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if ((c is ')' or ']' or '}') && depth-- == 0)
            {
                args.Add(text[from..i].Trim());
                return args;
            }
            else if (c == ',' && depth == 0)
            {
                args.Add(text[from..i].Trim());
                from = i + 1;
            }
        }
        // Text that ends before the call closes returns only the arguments completed so far.
        return args;
    }

    [Fact]
    public void ChaqueCleUtilisee_AUnTexteFrancais()
    {
        var missing = Calls().SelectMany(c => c.Keys.Select(k => $"{k} ({Path.GetFileName(c.File)})"))
            .Where(k => !French.ContainsKey(k.Split(' ')[0])).Distinct().ToList();
        Assert.True(missing.Count == 0, "Clés sans texte français :\n" + string.Join("\n", missing));
    }

    [Fact]
    public void LesTextesDeLocF_NAttendentPasPlusDArgumentsQueChaqueAppel()
    {
        // The lookbehind skips an escaped "{{"; the captured number is the placeholder index. A
        // text with {0} and {1} called with one argument is flagged, since 1 >= 1.
        var placeholder = new Regex(@"(?<!\{)\{(\d+)");
        var wrong = Calls().Where(c => c.Kind == "F")
            .SelectMany(c => c.Keys.Where(French.ContainsKey).Select(k => (Key: k, c.Args, c.File)))
            .Where(c => placeholder.Matches(French[c.Key]).Any(p => int.Parse(p.Groups[1].Value) >= c.Args))
            .Select(c => $"{c.Key} ({Path.GetFileName(c.File)}, arguments passés : {c.Args})").Distinct().ToList();
        Assert.True(wrong.Count == 0, "Textes qui attendent plus d'arguments que l'appel n'en passe :\n" + string.Join("\n", wrong));
    }

    [Fact]
    public void ChaqueCleFrancaise_EstTraduite_AvecLesMemesArguments()
    {
        // A placeholder includes any format part, so "{0:N0}" and "{0}" differ; escaped braces are
        // skipped.
        var placeholders = new Regex(@"(?<!\{)\{\d+[^}]*\}");
        // Expected lists the distinct placeholders in sorted order, so their order in the sentence
        // does not matter.
        string Expected(string text) => string.Join(" ", placeholders.Matches(text).Select(m => m.Value).Distinct().Order());
        // A key missing from a language is reported the same way as one whose placeholders differ.
        var wrong = new[] { "en", "nl" }.SelectMany(language => French
            .Where(f => !LocalizationManager.Instance.Translations[language].TryGetValue(f.Key, out var text) || Expected(text) != Expected(f.Value))
            .Select(f => $"{f.Key} ({language})")).ToList();
        Assert.True(wrong.Count == 0, "Clés non traduites ou aux arguments différents :\n" + string.Join("\n", wrong));
    }
}
