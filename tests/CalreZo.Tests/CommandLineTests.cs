using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

/// <summary>Analyse des arguments ; les verbes, les noms de tâche et les arguments inconnus passent par CommandLineRunnerTests.</summary>
public class CommandLineTests
{
    [Fact]
    public void Parse_NomDeTacheManquant_EstUnProbleme()
    {
        var missing = CommandLine.Parse(new[] { "--sauvegarde" });
        Assert.Equal(CommandLineAction.Unknown, missing.Action);
        Assert.False(string.IsNullOrEmpty(missing.Problem));
    }
}
