using System.Collections.Generic;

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
