namespace TelroVia.Core;

/// <summary>لاگ برنامه: هر خط با زمانش در فایل روز زیر Paths.Logs نوشته و چند صد خط آخر برای نمای لاگ نگه داشته می‌شود.</summary>
public sealed class Log : IDisposable
{
    const int Keep = 500;
    readonly object _lock = new();
    readonly Queue<string> _recent = new();
    StreamWriter? _file;
    long _seq;

    public Log()
    {
        try
        {
            Directory.CreateDirectory(Paths.Logs);
            var path = Path.Combine(Paths.Logs, $"{DateTime.Now:yyyy-MM-dd}.log");
            _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
        catch (Exception) { _file = null; } // بدون فایل هم لاگ در حافظه می‌ماند
    }

    /// <summary>تعداد خط‌های نوشته‌شده؛ نمای لاگ با تغییر آن تازه می‌شود.</summary>
    public long Seq => Interlocked.Read(ref _seq);

    public void Write(string text)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {text}";
        lock (_lock)
        {
            _recent.Enqueue(line);
            while (_recent.Count > Keep) _recent.Dequeue();
            try { _file?.WriteLine(line); } catch (Exception) { }
            _seq++;
        }
    }

    public IReadOnlyList<string> Recent() { lock (_lock) return _recent.ToArray(); }

    public void Dispose() { lock (_lock) { _file?.Dispose(); _file = null; } }
}
