using System.Runtime.CompilerServices;
using Xunit;

// Les services partagent le dossier de données et des instances uniques : un test à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreZo.Tests;

/// <summary>Dossier de données des tests : LocalApplicationData suit XDG_DATA_HOME sous Linux.</summary>
public static class TestEnvironment
{
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "calrezo-tests-" + Environment.ProcessId);

    public static string DataFolder => Path.Combine(DataHome, "CalreZo");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>Un dossier temporaire neuf pour un test.</summary>
    public static string NewFolder(string name)
    {
        var path = Path.Combine(DataHome, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
