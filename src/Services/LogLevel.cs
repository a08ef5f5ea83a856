namespace CalreZo.Services
{
    /// <summary>Niveaux du journal, du plus grave au plus bavard (Logger écarte level > MinimumLevel).</summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }
}
