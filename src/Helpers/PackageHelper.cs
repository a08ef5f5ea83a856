using System.Runtime.InteropServices;
using System.Text;

namespace CalreZo.Helpers;

/// <summary>
/// Version empaquetée (MSIX, Microsoft Store) ou installation classique. Empaquetée, les mises à
/// jour passent par le Store et le lancement avec Windows par la StartupTask du manifeste.
/// </summary>
public static class PackageHelper
{
    private const int AppModelErrorNoPackage = 15700;

    private static readonly Lazy<bool> _isPackaged = new(() =>
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    });

    public static bool IsPackaged => _isPackaged.Value;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);
}
