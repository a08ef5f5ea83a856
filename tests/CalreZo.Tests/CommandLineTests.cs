/*
 * Tests CommandLine.Parse on its own. It checks which verb each argument selects and how a task
 * name is taken from the next argument or after an equals sign. It also covers the quiet and
 * all-tasks flags. An unknown argument or a missing task name must yield the Unknown action with a
 * Problem text.
 */
using CalreZo.Services;
using Xunit;

namespace CalreZo.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData("--aide", CommandLineAction.Help)]
    [InlineData("/?", CommandLineAction.Help)]
    [InlineData("--version", CommandLineAction.Version)]
    [InlineData("--liste", CommandLineAction.List)]
    [InlineData("--etat", CommandLineAction.Status)]
    public void Parse_ReconnaitChaqueVerbe(string arg, CommandLineAction expected)
    {
        Assert.Equal(expected, CommandLine.Parse(new[] { arg }).Action);
    }

    [Fact]
    public void Parse_NomDeTache_EnArgumentSuivantOuApresEgal()
    {
        // "--silencieux" sets Quiet, like -q and --quiet in the runner tests.
        var next = CommandLine.Parse(new[] { "--backup", "Mes documents", "--silencieux" });
        Assert.Equal(CommandLineAction.Backup, next.Action);
        Assert.Equal("Mes documents", next.TaskName);
        Assert.True(next.Quiet);

        var inline = CommandLine.Parse(new[] { "--verifier=Photos" });
        Assert.Equal(CommandLineAction.Verify, inline.Action);
        Assert.Equal("Photos", inline.TaskName);

        var all = CommandLine.Parse(new[] { "--sauvegarde", "--toutes" });
        Assert.Equal(CommandLineAction.Backup, all.Action);
        Assert.True(all.AllTasks);
    }

    [Fact]
    public void Parse_ArgumentInconnuOuNomManquant_EstUnProbleme()
    {
        var unknown = CommandLine.Parse(new[] { "--liste", "--nimportequoi" });
        Assert.Equal(CommandLineAction.Unknown, unknown.Action);
        Assert.Equal("--nimportequoi", unknown.Problem);

        // A backup verb with no task name and no --toutes cannot be run, so it is reported as a
        // problem.
        var missing = CommandLine.Parse(new[] { "--sauvegarde" });
        Assert.Equal(CommandLineAction.Unknown, missing.Action);
        Assert.False(string.IsNullOrEmpty(missing.Problem));
    }
}
