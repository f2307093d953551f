/*
 * Writes timestamped diagnostic lines to an optional callback and an optional log file,
 * serializing file access through one shared lock and moving a file larger than 1,000,000 bytes to
 * a .1 name, which replaces the previous one.
 */
using System.IO;

namespace WelneZo;

/// <summary>
/// 谷阔连接与事件诊断日志：每行带时间戳推给 Sink，并可追加写入文件，
/// 单文件超过 1MB 时整文件轮转为 .1。任何写入失败都吃掉异常。
/// </summary>
public static class GukoDiagnostics
{
    private static readonly object gate = new();

    public static Action<string>? Sink { get; set; }

    /// <summary>落盘路径；null 表示只推 Sink。</summary>
    public static string? FilePath { get; set; }

    public static void Write(string line)
    {
        string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line;
        try { Sink?.Invoke(entry); } catch { }
        // FilePath is read once, so the directory creation, the size check and the append all use
        // the same path even if the property is changed concurrently.
        string? path = FilePath;
        if (path is null)
        {
            return;
        }
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var file = new FileInfo(path);
                if (file.Exists && file.Length > 1_000_000)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }
                File.AppendAllText(path, entry + Environment.NewLine);
            }
        }
        catch { }
    }
}
