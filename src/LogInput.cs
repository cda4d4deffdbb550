using System;
using System.IO;

/// <summary>
/// For --dry-run: what would be typed into the desktop is written to a file instead, one line each.
/// </summary>
class LogInput : IInput
{
    readonly string path;
    readonly object writeLock = new object();

    public LogInput(string path)
    {
        this.path = Path.GetFullPath(path);
    }

    // Qabul qilingan fayllar shu papkaning "received" ichiga tushadi
    public string Folder
    {
        get { return Path.GetDirectoryName(path); }
    }

    public void Apply(string[] command)
    {
        Write(string.Join(" ", command));
    }

    public void Note(string text)
    {
        Write(text);
    }

    public void ReleaseAll()
    {
        Write("RELEASE");
    }

    // The client calls from several threads, so one line is written at a time.
    void Write(string line)
    {
        lock (writeLock) File.AppendAllText(path, line + Environment.NewLine);
    }
}
