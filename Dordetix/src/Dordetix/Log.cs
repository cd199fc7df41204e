namespace Dordetix;

/// <summary>Un archivo de texto por programa. Antes de Init no escribe nada.</summary>
public static class Log
{
    static readonly object Gate = new();
    static string? _file;

    public static void Init(string folder, string name)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // _file is set under the same lock Write reads it with.
            lock (Gate) _file = Path.Combine(folder, name + ".log");
        }
        catch { /* Sin carpeta no hay registro: el programa sigue igual. */ }
    }

    public static void Info(string text) => Write("INFO", text);
    public static void Warn(string text) => Write("AVISO", text);
    public static void Error(string text, Exception? exception = null) =>
        Write("ERROR", exception is null ? text : text + ": " + exception);

    static void Write(string level, string text)
    {
        // One lock for every thread, so appended lines never interleave.
        lock (Gate)
        {
            if (_file is null) return;
            // Time is local, not UTC, to the second.
            try { File.AppendAllText(_file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + text + Environment.NewLine); }
            catch { /* El registro nunca tira abajo al programa. */ }
        }
    }
}
