namespace DriveSpacer.Tests;

/// <summary>A folder for one test, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("drivespacer-").FullName;

    /// <summary>
    /// Makes a file of that length (sparse, so large ones cost no disk), with optional bytes at
    /// an offset and an optional write time.
    /// </summary>
    public string File(string relative, long length, DateTime? writtenUtc = null, long markAt = -1)
    {
        var path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        using (var fs = new FileStream(path, FileMode.Create))
        {
            fs.SetLength(length);
            if (markAt >= 0) { fs.Position = markAt; fs.WriteByte(1); }
        }
        if (writtenUtc is { } t) System.IO.File.SetLastWriteTimeUtc(path, t);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>A test that needs Linux: its fake Windows tools are shell scripts, or it calls libc.</summary>
public sealed class LinuxFactAttribute : FactAttribute
{
    public LinuxFactAttribute() { if (!OperatingSystem.IsLinux()) Skip = "Runs on Linux only."; }
}

/// <inheritdoc cref="LinuxFactAttribute"/>
public sealed class LinuxTheoryAttribute : TheoryAttribute
{
    public LinuxTheoryAttribute() { if (!OperatingSystem.IsLinux()) Skip = "Runs on Linux only."; }
}
