using System.Collections.Generic;
using System.Windows;
using MahApps.Metro.IconPacks;
using CalreZo.Models;
using CalreZo.Services;

namespace CalreZo.ViewModels
{
    /// <summary>
    /// Bilan d'une restauration par lot.
    /// </summary>
    public sealed record TimelineRestoreSummary(
        int Restored,
        int Skipped,
        int Failed,
        long Bytes,
        List<string> Errors,
        string? LastTarget);
}
