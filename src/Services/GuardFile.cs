using System;

namespace CalreZo.Services;

/// <summary>
/// A file with enough metadata to compare two mirror states: relative path,
/// original source file, size and last-write time.
/// </summary>
public readonly record struct GuardFile(string RelativePath, string SourcePath, long Size, DateTime Modified);
