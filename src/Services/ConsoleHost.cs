using System.Runtime.InteropServices;

namespace CalreZo.Services;

/// <summary>
/// Console de la ligne de commande. L'exe est fenêtré (WinExe) : sous Windows il n'a pas de console,
/// on s'attache à celle du shell qui l'a lancé. Ailleurs, le processus a déjà la sienne.
/// </summary>
public static class ConsoleHost
{
    private const int AttachParentProcess = -1;
    private static bool _attached;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    /// <summary>
    /// Takes effect once per attach. A second call, a non-Windows host, or a parent without a
    /// console leaves the standard streams unchanged.
    /// </summary>
    public static void Attach()
    {
        if (!OperatingSystem.IsWindows() || _attached || !AttachConsole(AttachParentProcess))
            return;

        _attached = true;
        // Les flux standard ont été ouverts sans console : on les rouvre sur celle du shell.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), Console.OutputEncoding) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), Console.OutputEncoding) { AutoFlush = true });
    }

    public static void WriteLine(string text)
    {
        Console.WriteLine(text);
    }

    /// <summary>
    /// Flushes before detaching so that buffered output still reaches the shell. Without a prior
    /// attach it only flushes.
    /// </summary>
    public static void Release()
    {
        Console.Out.Flush();
        if (!_attached)
            return;

        _attached = false;
        FreeConsole();
    }
}
