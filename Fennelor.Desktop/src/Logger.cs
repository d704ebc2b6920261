/*
 * Appends timestamped lines to one log file and rolls it to a single .1 backup once it passes 5
 * MB. Writes are serialised by a lock, and IO errors are dropped.
 */
using System.IO;
using System.Threading;

namespace Fennelor.Desktop;

// Small and self-rolling: a file a debugging user can hand us, no bigger than a few MB.
public sealed class Logger
{
    /// <summary>
    /// Raised after the write and outside the lock, with the bare message and no timestamp.
    /// </summary>
    public event EventHandler<string>? Written;

    private readonly string _path;
    private readonly Lock _lock = new();

    public Logger(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}";
        lock (_lock)
        {
            try
            {
                // Example: a 6 MB log is moved to fennelor.log.1, replacing any older backup, and
                // this line starts a new file.
                if (File.Exists(_path) && new FileInfo(_path).Length > 5 * 1024 * 1024)
                    File.Move(_path, _path + ".1", overwrite: true);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (IOException) { }
        }
        Written?.Invoke(this, message);
    }
}
