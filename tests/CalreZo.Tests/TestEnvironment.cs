using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Xunit;

// Les services partagent le dossier de données et des instances uniques : un test à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreZo.Tests;

/// <summary>Dossier de données des tests : LocalApplicationData suit XDG_DATA_HOME sous Linux.</summary>
public static class TestEnvironment
{
    /// <summary>
    /// The process id keeps concurrent test runs in separate folders.
    /// </summary>
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "calrezo-tests-" + Environment.ProcessId);

    public static string DataFolder => Path.Combine(DataHome, "CalreZo");

    /// <summary>
    /// A module initializer runs before any test code, so services compute their data folder after
    /// XDG_DATA_HOME is set.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Resolving fires only when normal loading fails, so a real WinForms is used wherever it
        // loads.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            name.Name == "System.Windows.Forms" ? context.LoadFromStream(ToolTipIconOnly(name)) : null;
    }

    /// <summary>WinForms manque sous Linux : un assemblage minimal ne portant que l'énumération
    /// ToolTipIcon, pour que les méthodes qui ne font que la nommer (notifications) s'exécutent.</summary>
    private static Stream ToolTipIconOnly(AssemblyName name)
    {
        // The requested version is kept so the reference binds to the generated assembly.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(name.Name!) { Version = name.Version }, typeof(object).Assembly);
        var icon = assembly.DefineDynamicModule(name.Name!).DefineEnum("System.Windows.Forms.ToolTipIcon", TypeAttributes.Public, typeof(int));
        foreach (var (label, value) in new[] { ("None", 0), ("Info", 1), ("Warning", 2), ("Error", 3) })
            icon.DefineLiteral(label, value);
        icon.CreateType();
        var stream = new MemoryStream();
        assembly.Save(stream);
        // The stream is rewound so the load reads from the start.
        stream.Position = 0;
        return stream;
    }

    /// <summary>Un dossier temporaire neuf pour un test.</summary>
    public static string NewFolder(string name)
    {
        // Eight hex characters of a GUID keep the folders of one run apart.
        var path = Path.Combine(DataHome, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
