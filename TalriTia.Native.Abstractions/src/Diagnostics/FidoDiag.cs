using System.Globalization;
using System.Text;

namespace TalriTia.Native.Diagnostics;

/// <summary>
/// App 除錯工具：把實機上「註冊單次 PIN 成功後白畫面」要找的較粗顆粒資訊全落到
/// <see cref="LogFilePath"/>（%USERPROFILE%\Desktop\TalriTia.log）。
/// 不使用 Trace / Debug.WriteLine；所有寫檔都走 <see cref="Write"/>。
/// 每行格式：時間、序號、[等級]、[函式]、訊息。
/// 另外提供全域未處理例外擷取入口與「最後記錄函式」breadcrumb。
/// </summary>
public static class FidoDiag
{
    private static readonly object Sync = new();
    private static readonly string LogPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TalriTia.log");
    /// <summary>
    /// Incremented with Interlocked before the lock is taken. When threads race, numbers stay
    /// unique, but file order can differ from number order.
    /// </summary>
    private static long _seq;

    /// <summary>最後一筆寫出的 log 行（白屏時看這個知道卡在哪一步之後）。</summary>
    private static string _lastLine = "(none)";

    /// <summary>最後一次記錄的函式語彙（方法）名稱，用來當 breadcrumb。</summary>
    private static string _lastFunction = "(none)";

    /// <summary>最後一個「已送出但尚未回來」的原生呼叫 API 名稱；白屏/崩潰時通常就停在這。</summary>
    private static string _pendingApi = "(none)";

    public static string LogFilePath => LogPath;
    public static string LastLine => _lastLine;
    public static string LastFunction => _lastFunction;
    public static string PendingApi => _pendingApi;

    // ===== 入口 =====
    //
    // 本類別是「開發除錯專用」：所有 Write*/Step/Enter/Exit/Native*/Exception/
    // GlobalUnhandled/CrashBreadcrumb 都以 [Conditional("DEBUG")] 修飾。
    // Release build（正式發布）未定義 DEBUG 符號 → C# 編譯器會把這些呼叫
    // 目標端直接拿掉，不只是執行期空跑，而是 call site 連 string interpolation
    // 的參數求值都省掉，真正做到「Release 完全不寫除錯 log」。

    /// <summary>更新流程步驟的 breadcrumb，不記錄任何敏感資訊（PIN / Token / HMAC 等）。</summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Step(string function, string step, string? detail = null,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // Writes no log line; it only moves the breadcrumb, and step and detail are not kept. An
        // empty function name falls back to the compiler-supplied caller name.
        _lastFunction = string.IsNullOrEmpty(function) ? caller : function;
    }

    /// <summary>函式進入（設定 breadcrumb）。</summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Enter(string function, string? detail = null)
    {
        _lastFunction = function;
    }

    /// <summary>函式離開（設定 breadcrumb）。</summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Exit(string function, string? detail = null)
    {
        _lastFunction = function;
    }

    /// <summary>
    /// Every Write also overwrites _lastFunction with the function argument, so these calls move
    /// the breadcrumb too.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Info(string function, string message) => Write("INFO", function, message);
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Warn(string function, string message) => Write("WARN", function, message);
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Error(string function, string message) => Write("ERROR", function, message);

    // ===== 原生（libfido2）呼叫前後 =====

    /// <summary>
    /// 原生呼叫送出前。若程式在此之後「白屏/閃退」但 NativeAfter 從未出現，
    /// 表示 crash 幾乎必定發生在 libfido2 / 裝置 I/O 內部（可能是 AccessViolation 或 DllNotFound）。
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void NativeBefore(string api, string ctapCommand, string? detail = null)
    {
        // Set before the line is written and cleared only by NativeAfter. Any value other than
        // "(none)" or "(idle)" seen in GlobalUnhandled or CrashBreadcrumb means that native call
        // never returned.
        _pendingApi = api;
        Write("NATIVE", api, "CALL-BEFORE  CTAP=" + ctapCommand + (detail is null ? "" : " | " + detail));
    }

    /// <summary>原生呼叫正常返回（不論 rc 成功或失敗）。 </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void NativeAfter(string api, string ctapCommand, int statusCode, string? detail = null)
    {
        string decoded = CtapStatusNames.Format(statusCode);
        Write("NATIVE", api, "CALL-AFTER   CTAP=" + ctapCommand + "  rc=" + decoded + (detail is null ? "" : " | " + detail));
        // Cleared after the CALL-AFTER line, so that line is written while PendingApi still names
        // the call.
        _pendingApi = "(idle)";
    }

    /// <summary>rc == FIDO_OK (0) 時的呼叫點；目前不記錄任何內容。</summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void NativeAfterOk(string api, string ctapCommand, string? detail = null)
    {
    }

    // ===== 例外細節（不吞 inner / aggregate）=====

    /// <summary>記錄一整條 .NET 例外，包含 Type / Message / StackTrace / InnerException / AggregateException 的每一支。 </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void Exception(string function, Exception ex, string? context = null)
    {
        // The whole exception is built as one message so it gets a single sequence number and goes
        // out in one write.
        var sb = new StringBuilder();
        sb.AppendLine($"EXCEPTION{(context is null ? "" : " | " + context)}");
        sb.AppendLine($"  Type    : {ex.GetType().FullName}");
        sb.AppendLine($"  Message : {ex.Message}");
        sb.AppendLine($"  Stack   :");
        sb.AppendLine(Indent(ex.StackTrace ?? "(none)", "    "));
        // Only the first inner level is expanded. Deeper chains show up only through
        // AggregateException flattening below.
        if (ex.InnerException is { } inner)
        {
            sb.AppendLine($"  InnerException:");
            sb.AppendLine($"    Type    : {inner.GetType().FullName}");
            sb.AppendLine($"    Message : {inner.Message}");
            sb.AppendLine(Indent(inner.StackTrace ?? "(none)", "    "));
        }
        if (ex is AggregateException agg)
        {
            int i = 0;
            // Flatten unwraps nested AggregateExceptions so every leaf is listed. The index counts
            // flattened leaves, not direct children.
            foreach (var e in agg.Flatten().InnerExceptions)
            {
                sb.AppendLine($"  Aggregate[{i}]: {e.GetType().FullName}: {e.Message}");
                sb.AppendLine(Indent(e.StackTrace ?? "(none)", "    "));
                i++;
            }
        }
        Write("EXCEPT", function, sb.ToString().TrimEnd());

        // 分類線索（供排查 AV/SEH/DllNotFound 時快速判斷）
        Write("EXCEPT", function,
            $"CLASSIFY hint: IsAccessViolation={ex is AccessViolationException} " +
            $"IsSEH={ex is System.Runtime.InteropServices.SEHException} " +
            $"IsDllNotFound={ex is DllNotFoundException} " +
            $"HResult=0x{ex.HResult:X8}");
    }

    // ===== 全域未處理例外 & 殺死 breadcrumb =====

    /// <summary>
    /// 在 <see cref="AppDomain.UnhandledException"/> / WinUI UnhandledException /
    /// TaskScheduler.UnobservedTaskException 三個入口呼叫，完整落地。
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void GlobalUnhandled(string source, Exception? ex)
    {
        Write("FATAL", source, "===== GLOBAL UNHANDLED EXCEPTION =====");
        // A null ex means the thrown object was not an Exception. The breadcrumb lines below are
        // written either way; after them Exception logs ex's type, message and stack.
        if (ex is null)
        {
            Write("FATAL", source, "ExceptionObject was null / non-Exception");
        }
        Write("FATAL", source, $"LastSuccessfulLogLine=" + _lastLine);
        Write("FATAL", source, $"LastFunction=" + _lastFunction + "  PendingApi=" + _pendingApi);
        Write("FATAL", source,
            "If process dies without EXCEPT/FATAL after a NATIVE CALL-BEFORE, " +
            "crash is almost certainly inside native (libfido2/HID) and not a catchable .NET Exception.");
        if (ex is not null)
            Exception(source, ex, "GLOBAL UNHANDLED");
    }

    /// <summary>
    /// 把目前的 breadcrumb 狀態（LastFunction / PendingApi / LastLine）連同說明寫成一筆 log。
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void CrashBreadcrumb(string note)
    {
        Write("CRASH-HINT", "FidoDiag",
            $"{note} | LastFunction={_lastFunction} | PendingApi={_pendingApi} | LastLine={_lastLine}");
    }

    // ===== 寫檔 =====

    private static void Write(string level, string function, string message)
    {
        long seq = Interlocked.Increment(ref _seq);
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  " +
                      $"#{seq.ToString("D6", CultureInfo.InvariantCulture)}  " +
                      $"[{level}]  [{function}]  {message}";
        // The lock covers open, write and flush together. Lines never interleave, but a slow disk
        // blocks every logging thread for that time.
        lock (Sync)
        {
            _lastLine = line;
            // function 參數是「操作/函式名稱」，維持 _lastFunction 為該 callsite 值。
            _lastFunction = function;
            // Failures such as a locked file, missing Desktop or full disk are dropped. The
            // sequence number is already used, so a gap in # means a lost line.
            try
            {
                // The file is opened per line with FileShare.ReadWrite so it can be read or tailed
                // while the app runs. flushToDisk forces the line out of OS buffers so it survives
                // a hard native crash.
                using var fs = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // StreamWriter writes the UTF-8 byte-order mark only when the stream position is
                // 0, so only a new file gets one.
                using var sw = new StreamWriter(fs, Encoding.UTF8);
                sw.WriteLine(line);
                sw.Flush();
                fs.Flush(flushToDisk: true);
            }
            catch
            {
                // 沒地方寫就吞掉（無法容許寫 log 失敗影響 UI）
            }
        }
    }

    /// <summary>直接把一行附加到 log 檔的 helper。 </summary>
    private static void WriteRaw(string message)
    {
        lock (Sync)
        {
            try { File.AppendAllText(LogPath, message + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
    }

    private static string Indent(string text, string prefix)
    {
        // CRLF is normalised first so Windows stack traces leave no stray \r. Every line, even an
        // empty trailing one, gets the prefix and is rejoined with Environment.NewLine.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        return string.Join(Environment.NewLine, lines.Select(l => prefix + l));
    }
}
