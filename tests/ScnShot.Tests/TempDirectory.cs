namespace ScnShot.Tests;

/// <summary>A scratch folder under the system temp path, removed when disposed.</summary>
public sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("scnshot-tests-").FullName;

    public void Dispose()
    {
        // A file still held open makes Delete throw IOException. Ignoring it keeps cleanup from
        // failing a test that passed.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
