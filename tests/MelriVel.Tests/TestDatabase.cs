/*
 * Gives each test its own temporary directory holding one SQLite file per connection name, and
 * deletes the directory on disposal.
 */
namespace MelriVel.Tests;

/// <summary>A fresh SQLite file per test, removed afterwards.</summary>
public sealed class TestDatabase : IDisposable
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "melrivel-tests", Guid.NewGuid().ToString("N"));

    public TestDatabase() => System.IO.Directory.CreateDirectory(Directory);

    /// <summary>
    /// Pooling=False means no pooled connection keeps a file open when Dispose deletes the
    /// directory.
    /// </summary>
    public string Connection(string name = "main") => $"Data Source={Path.Combine(Directory, name + ".db")};Pooling=False";

    public void Dispose()
    {
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}
