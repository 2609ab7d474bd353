/*
 * Publishes clipboard changes as snapshots by owning a message-only window that is subscribed to
 * clipboard update notifications. All listener windows share one process-wide window class. Its
 * procedure looks up the owning instance in a static handle map, so each native callback reaches
 * the right object. Start, Stop, EnsureAlive and Dispose serialize on the per-instance gate, while
 * the map and class registration use the static lock. Each update compares the clipboard sequence
 * number with the last handled one, then reads text, HTML, file paths and an image in a single
 * open/close pair and raises the event. When the clipboard cannot be opened, a one-shot timer
 * posts a private message back to the window so the same sequence is tried again, up to a fixed
 * limit.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Copier.Interop.Clipboard;

/// <summary>
/// 通过隐藏的消息窗口监听系统剪贴板变更，读取文本 / HTML / 文件列表 / 图片并以
/// <see cref="ClipboardSnapshot"/> 形式发布；剪贴板被其他进程占用时稍后重试同一序列号。
/// </summary>
public sealed class ClipboardListener : IDisposable
{
    /// <summary>
    /// Outcome of one read attempt. Ok carries a snapshot and Empty means the clipboard held
    /// nothing usable. Busy means the clipboard could not be opened, which schedules a retry
    /// instead of marking the sequence as handled.
    /// </summary>
    private enum SnapshotReadResult
    {
        Ok,
        Empty,
        Busy
    }

    /// <summary>
    /// Guards the started, disposed and window state against concurrent Start, Stop, EnsureAlive
    /// and Dispose calls; busy-retry scheduling also takes it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Handle of the message-only window, zero whenever no window exists; it is also the owner
    /// passed to OpenClipboard.
    /// </summary>
    private nint _hwnd = IntPtr.Zero;
    /// <summary>
    /// Upper bound on raw clipboard image data, checked against the global block size before any
    /// copy; the default is 25 × 1024 × 1024 = 26,214,400 bytes. A larger image yields a snapshot
    /// flagged oversized with no bytes.
    /// </summary>
    public int MaxImageBytes { get; set; } = 25 * 1024 * 1024;

    /// <summary>
    /// Largest allowed width or height in pixels; IsPixelExtentOversized adds a separate
    /// total-pixel cap on top of this.
    /// </summary>
    public int MaxImageEdge { get; set; } = 16384;
    /// <summary>
    /// Each read attempt tries OpenClipboard up to 12 times and sleeps 25 ms after each failure. A
    /// busy clipboard therefore blocks the window thread for about 300 ms before the attempt counts
    /// as Busy.
    /// </summary>
    private const int OpenRetryCount = 12;
    private const int OpenRetryDelayMs = 25;
    /// <summary>
    /// Delay of the one-shot retry timer. A sequence that stays busy is given up after
    /// MaxBusyRetries scheduled retries.
    /// </summary>
    private const int BusyRetryDelayMs = 80;
    private const int MaxBusyRetries = 8;
    /// <summary>
    /// Private message the retry timer posts to the window, so the retry read runs on the window's
    /// own thread rather than on the timer thread.
    /// </summary>
    private const int WmClipboardRetry = 1101;
    /// <summary>
    /// This listener's window procedure; the shared class procedure routes its window's messages
    /// here while the window exists.
    /// </summary>
    private NativeMethods.WndProc? _wndProc;
    /// <summary>
    /// Sequence number last handled, whether it was published, found empty or given up. A
    /// notification whose current sequence equals it is ignored.
    /// </summary>
    private uint _lastSequence;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Busy count for _pendingBusySeq; it is reset whenever a different sequence becomes busy.
    /// </summary>
    private int _busyRetries;
    private uint _pendingBusySeq;
    /// <summary>
    /// One-shot timer for the pending busy retry. At most one exists, because each new schedule
    /// cancels the previous one.
    /// </summary>
    private Timer? _retryTimer;

    private const string WindowClassName = "Copier.ClipboardListener.MessageWindow";
    /// <summary>
    /// Process-wide flag: the window class is registered once, shared by all instances, and never
    /// unregistered.
    /// </summary>
    private static bool _classRegistered;
    /// <summary>
    /// Cached id of the registered "PNG" clipboard format, looked up on the first image read.
    /// </summary>
    private static uint? _pngFormat;
    private static readonly object ClassLock = new();
    /// <summary>
    /// The class procedure lives as long as the process and hands each message to the listener
    /// that owns the window, so every instance gets its own messages.
    /// </summary>
    private static readonly Dictionary<nint, NativeMethods.WndProc> WindowProcs = new();
    /// <summary>
    /// Kept in a static field so the delegate whose function pointer is handed to RegisterClassW is
    /// never collected while the class can still call it.
    /// </summary>
    private static readonly NativeMethods.WndProc ClassWndProc = RouteWndProc;

    public event Action<ClipboardSnapshot>? ClipboardChanged;

    /// <summary>
    /// Unlike IsHealthy, this reads the state without taking the gate and does not check disposal.
    /// </summary>
    public bool IsListening => _started && _hwnd != IntPtr.Zero && NativeMethods.IsWindow(_hwnd);

    public bool IsHealthy
    {
        get
        {
            lock (_gate)
            {
                return !_disposed && _started && _hwnd != IntPtr.Zero && NativeMethods.IsWindow(_hwnd);
            }
        }
    }

    /// <summary>
    /// Does nothing while the window is alive; a started listener whose window has vanished is torn
    /// down and recreated. Failures from StartCore propagate as exceptions, and a disposed listener
    /// throws ObjectDisposedException.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started && _hwnd != IntPtr.Zero && NativeMethods.IsWindow(_hwnd))
            {
                return;
            }

            if (_started)
            {
                StopCore();
            }

            StartCore();
        }
    }

    /// <summary>
    /// Same restart logic as Start, but meant for polling. It returns false instead of throwing
    /// when the listener is disposed or recreation fails, and true when the window is alive
    /// afterwards.
    /// </summary>
    public bool EnsureAlive()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            if (_started && _hwnd != IntPtr.Zero && NativeMethods.IsWindow(_hwnd))
            {
                return true;
            }

            try
            {
                if (_started)
                {
                    StopCore();
                }

                StartCore();
                return _started && _hwnd != IntPtr.Zero;
            }
            catch
            {
                return false;
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopCore();
        }
    }

    /// <summary>
    /// Registers the class if needed, creates the window, routes its messages to this instance and
    /// subscribes it to clipboard updates, and only then marks the listener started. Window
    /// messages are dispatched on the thread that created the window, so the calling thread must
    /// run a message loop for notifications to arrive.
    /// </summary>
    private void StartCore()
    {
        // The delegate is created once and reused across restarts.
        _wndProc ??= WndProc;
        EnsureWindowClass();

        var hModule = NativeMethods.GetModuleHandle(null);
        // HWND_MESSAGE as parent makes this a message-only window: invisible, with zero size and
        // no style, existing only to receive notifications.
        _hwnd = NativeMethods.CreateWindowExW(
            0,
            WindowClassName,
            "CopierClipboardListener",
            0,
            0,
            0,
            0,
            0,
            NativeMethods.HWND_MESSAGE,
            IntPtr.Zero,
            hModule,
            IntPtr.Zero);

        if (_hwnd == IntPtr.Zero)
        {
            var err = Marshal.GetLastWin32Error();
            throw new InvalidOperationException($"CreateWindowEx for clipboard listener failed (err={err}).");
        }

        // The route is added after creation returns, so messages sent during CreateWindowExW find
        // no entry and fall through to DefWindowProcW in RouteWndProc.
        lock (ClassLock)
        {
            WindowProcs[_hwnd] = _wndProc;
        }

        // On failure the window and its route entry are removed before throwing, so a failed start
        // leaves no window, no stale route, and _started unchanged.
        if (!NativeMethods.AddClipboardFormatListener(_hwnd))
        {
            var err = Marshal.GetLastWin32Error();
            NativeMethods.DestroyWindow(_hwnd);
            lock (ClassLock)
            {
                WindowProcs.Remove(_hwnd);
            }

            _hwnd = IntPtr.Zero;
            throw new InvalidOperationException($"AddClipboardFormatListener failed (err={err}).");
        }

        // Seeding with the current sequence means content already on the clipboard at start is not
        // published; only later changes are.
        _lastSequence = NativeMethods.GetClipboardSequenceNumber();
        _busyRetries = 0;
        _pendingBusySeq = 0;
        _started = true;
    }

    /// <summary>
    /// Can be called repeatedly: the retry timer is always cancelled, and the rest is skipped when
    /// nothing is started. Native errors from unsubscribing and destroying the window are
    /// swallowed, so the route entry and state are still cleared.
    /// </summary>
    private void StopCore()
    {
        CancelRetryTimer();

        if (!_started && _hwnd == IntPtr.Zero)
        {
            return;
        }

        if (_hwnd != IntPtr.Zero)
        {
            try
            {
                NativeMethods.RemoveClipboardFormatListener(_hwnd);
            }
            catch
            {
            }

            try
            {
                NativeMethods.DestroyWindow(_hwnd);
            }
            catch
            {
            }

            lock (ClassLock)
            {
                WindowProcs.Remove(_hwnd);
            }

            _hwnd = IntPtr.Zero;
        }

        _started = false;
        _busyRetries = 0;
        _pendingBusySeq = 0;
    }

    /// <summary>
    /// Handles the system update notification and the private retry message the same way. Any
    /// exception from reading or from event handlers is swallowed, so it never escapes into native
    /// code or stops the message loop.
    /// </summary>
    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE || msg == WmClipboardRetry)
        {
            try
            {
                OnClipboardUpdate(isRetry: msg == WmClipboardRetry);
            }
            catch
            {
                // 忽略本次剪贴板变更，保持消息循环存活
            }

            return IntPtr.Zero;
        }

        return NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Entry point for every window of the shared class. It looks up the instance procedure by
    /// handle under the static lock and falls back to default handling for windows not, or no
    /// longer, in the map.
    /// </summary>
    private static nint RouteWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        NativeMethods.WndProc? proc;
        lock (ClassLock)
        {
            WindowProcs.TryGetValue(hWnd, out proc);
        }

        return proc is not null
            ? proc(hWnd, msg, wParam, lParam)
            : NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Runs on the window thread, and the sequence comparison drops duplicate notifications. For
    /// example, if an update arrives with sequence 42 while _lastSequence is 42, nothing is read. A
    /// retry that finds its sequence already handled also clears the pending busy state.
    /// </summary>
    private void OnClipboardUpdate(bool isRetry = false)
    {
        var seq = NativeMethods.GetClipboardSequenceNumber();
        if (seq == _lastSequence)
        {
            if (isRetry)
            {
                _busyRetries = 0;
                _pendingBusySeq = 0;
            }

            return;
        }

        // Ok and Empty both record the sequence as handled and cancel any pending retry. Only Ok
        // raises ClipboardChanged, whose handlers run synchronously on the window thread.
        switch (TryReadSnapshot(seq, out var snapshot))
        {
            case SnapshotReadResult.Ok when snapshot is not null:
                _lastSequence = seq;
                _busyRetries = 0;
                _pendingBusySeq = 0;
                CancelRetryTimer();
                ClipboardChanged?.Invoke(snapshot);
                break;

            case SnapshotReadResult.Empty:
                _lastSequence = seq;
                _busyRetries = 0;
                _pendingBusySeq = 0;
                CancelRetryTimer();
                break;

            case SnapshotReadResult.Busy:
                // 另一进程正占用剪贴板：_lastSequence 保持旧值，
                // 并非「放弃本次」，而是稍后重试同一序列号。
                // Under the gate, so a Stop or Dispose on another thread can't miss the new timer.
                lock (_gate)
                {
                    ScheduleBusyRetry(seq);
                }

                break;
        }
    }

    /// <summary>
    /// Counts busy reads per sequence and arms a one-shot timer. For one sequence that stays busy,
    /// the first Busy sets the count to 1 and each retry adds one. The ninth Busy makes it 9 &gt;
    /// 8, so the sequence is recorded as handled without publishing: one initial read plus eight
    /// timed retries. A newer sequence restarts the count at 1.
    /// </summary>
    private void ScheduleBusyRetry(uint seq)
    {
        // No retry is scheduled once the window is gone or the listener is disposed.
        if (_hwnd == IntPtr.Zero || _disposed)
        {
            return;
        }

        if (_pendingBusySeq != seq)
        {
            _pendingBusySeq = seq;
            _busyRetries = 0;
        }

        _busyRetries++;
        if (_busyRetries > MaxBusyRetries)
        {
            // 放弃本序列号的读取：标记为已处理并停止重试，
            // 避免重试队列无限积压。
            _lastSequence = seq;
            _busyRetries = 0;
            _pendingBusySeq = 0;
            CancelRetryTimer();
            return;
        }

        CancelRetryTimer();

        // The handle is captured now, and the callback checks that it still names a window before
        // posting the retry message.
        var hwnd = _hwnd;
        _retryTimer = new Timer(_ =>
        {
            try
            {
                if (hwnd != IntPtr.Zero && NativeMethods.IsWindow(hwnd))
                {
                    NativeMethods.PostMessage(hwnd, WmClipboardRetry, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch
            {
            }
        }, null, BusyRetryDelayMs, Timeout.Infinite);
    }

    /// <summary>
    /// Stops the pending one-shot timer, if any; the field is cleared even if Dispose throws.
    /// </summary>
    private void CancelRetryTimer()
    {
        try
        {
            _retryTimer?.Dispose();
        }
        catch
        {
        }

        _retryTimer = null;
    }

    /// <summary>尝试打开剪贴板并读取快照；Win32 Busy（另一进程暂时占用剪贴板）单独返回以便调用方重试。</summary>
    private SnapshotReadResult TryReadSnapshot(uint seq, out ClipboardSnapshot? snapshot)
    {
        // All formats are read between one OpenClipboard and CloseClipboard, so they come from the
        // same clipboard contents. The foreground process is looked up only after the clipboard is
        // closed.
        snapshot = null;
        string? plain = null;
        string? html = null;
        List<string>? files = null;
        byte[]? imgBytes = null;
        int? imgW = null;
        int? imgH = null;
        string? imgSrc = null;
        bool imgOver = false;

        // Failure after all open attempts is reported as Busy rather than Empty, so the same
        // sequence is retried.
        if (!TryOpenClipboardWithRetry())
        {
            return SnapshotReadResult.Busy;
        }

        try
        {
            if (NativeMethods.IsClipboardFormatAvailable(NativeMethods.CF_UNICODETEXT))
            {
                plain = ReadUnicodeText();
            }

            if (NativeMethods.IsClipboardFormatAvailable(NativeMethods.CF_HDROP))
            {
                files = ReadHDropPaths();
            }

            // RegisterClipboardFormat returns the existing id for a name that is already
            // registered, so repeated calls yield the same value; zero means failure and skips
            // HTML.
            var cfHtml = NativeMethods.RegisterClipboardFormat("HTML Format");
            if (cfHtml != 0 && NativeMethods.IsClipboardFormatAvailable(cfHtml))
            {
                html = ReadHtmlFormat(cfHtml);
            }

            (imgBytes, imgW, imgH, imgSrc, imgOver) = TryReadImage();
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }

        // Whitespace-only text or HTML counts as nothing. An oversized image on its own still
        // makes the result Ok, so consumers learn that an image was skipped.
        if (string.IsNullOrWhiteSpace(plain) &&
            string.IsNullOrWhiteSpace(html) &&
            (files == null || files.Count == 0) &&
            imgBytes == null &&
            !imgOver)
        {
            return SnapshotReadResult.Empty;
        }

        // SourceApp is taken from the foreground window at the time of reading, not from the
        // clipboard owner.
        snapshot = new ClipboardSnapshot
        {
            SequenceNumber = seq,
            PlainText = plain,
            Html = html,
            FilePaths = files,
            SourceApp = TryGetForegroundProcessName(),
            OccurredAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ImagePngBytes = imgBytes,
            ImageWidth = imgW,
            ImageHeight = imgH,
            ImageSourceFormat = imgSrc,
            ImageOversized = imgOver,
        };
        return SnapshotReadResult.Ok;
    }

    /// <summary>
    /// A true result leaves the clipboard open; TryReadSnapshot pairs it with CloseClipboard in its
    /// finally block.
    /// </summary>
    private bool TryOpenClipboardWithRetry()
    {
        for (var i = 0; i < OpenRetryCount; i++)
        {
            if (NativeMethods.OpenClipboard(_hwnd))
            {
                return true;
            }

            Thread.Sleep(OpenRetryDelayMs);
        }

        return false;
    }

    /// <summary>
    /// Reads up to the first null character of the locked block. The handle belongs to the
    /// clipboard, so it is only unlocked, never freed.
    /// </summary>
    private static string? ReadUnicodeText()
    {
        var h = NativeMethods.GetClipboardData(NativeMethods.CF_UNICODETEXT);
        if (h == IntPtr.Zero)
        {
            return null;
        }

        var ptr = NativeMethods.GlobalLock(h);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(ptr);
        }
        finally
        {
            NativeMethods.GlobalUnlock(h);
        }
    }

    /// <summary>
    /// GlobalSize can report more than the stored data, so trailing zero bytes are trimmed before
    /// decoding as UTF-8. The fragment is returned when one can be located; otherwise the whole
    /// CF_HTML text, header included, is returned.
    /// </summary>
    private static string? ReadHtmlFormat(uint format)
    {
        var h = NativeMethods.GetClipboardData(format);
        if (h == IntPtr.Zero)
        {
            return null;
        }

        var ptr = NativeMethods.GlobalLock(h);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var size = (int)NativeMethods.GlobalSize(h).ToUInt32();
            if (size <= 0)
            {
                return null;
            }

            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, size);

            var len = bytes.Length;
            while (len > 0 && bytes[len - 1] == 0)
            {
                len--;
            }

            if (len == 0)
            {
                return null;
            }

            var raw = Encoding.UTF8.GetString(bytes, 0, len);
            return ExtractHtmlFragment(raw) ?? raw;
        }
        finally
        {
            NativeMethods.GlobalUnlock(h);
        }
    }

    /// <summary>
    /// Prefers the comment markers and returns the trimmed text between them. Otherwise it uses the
    /// numeric StartFragment:/EndFragment: header values as indices into the decoded string when
    /// they form a range inside it. It returns null when neither works.
    /// </summary>
    private static string? ExtractHtmlFragment(string raw)
    {
        const string startMarker = "<!--StartFragment-->";
        const string endMarker = "<!--EndFragment-->";
        var start = raw.IndexOf(startMarker, StringComparison.OrdinalIgnoreCase);
        var end = raw.IndexOf(endMarker, StringComparison.OrdinalIgnoreCase);
        if (start >= 0 && end > start)
        {
            start += startMarker.Length;
            return raw[start..end].Trim();
        }

        var fragStart = ReadCfHtmlOffset(raw, "StartFragment:");
        var fragEnd = ReadCfHtmlOffset(raw, "EndFragment:");
        if (fragStart >= 0 && fragEnd > fragStart && fragEnd <= raw.Length)
        {
            return raw[fragStart..fragEnd].Trim();
        }

        return null;
    }

    /// <summary>
    /// Parses the digits directly after the key, matched case-insensitively; for example,
    /// "StartFragment:0000000157" gives 157. Returns -1 when the key is missing, no digit follows
    /// it, or the number overflows int.
    /// </summary>
    private static int ReadCfHtmlOffset(string raw, string key)
    {
        var idx = raw.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return -1;
        }

        idx += key.Length;
        var end = idx;
        while (end < raw.Length && char.IsDigit(raw[end]))
        {
            end++;
        }

        if (end == idx)
        {
            return -1;
        }

        return int.TryParse(raw.AsSpan(idx, end - idx), out var val) ? val : -1;
    }

    private static List<string>? ReadHDropPaths()
    {
        var h = NativeMethods.GetClipboardData(NativeMethods.CF_HDROP);
        if (h == IntPtr.Zero)
        {
            return null;
        }

        // Passing 0xFFFFFFFF as the index makes DragQueryFile return the number of files instead
        // of copying a name.
        var count = NativeMethods.DragQueryFile(h, 0xFFFFFFFF, null, 0);
        if (count == 0)
        {
            return null;
        }

        var files = new List<string>((int)count);
        var sb = new StringBuilder(1024);
        for (uint i = 0; i < count; i++)
        {
            sb.Clear();
            // PERF：必要时用同一缓冲区扩容后重试，避免每个文件都再次调用
            // DragQueryFile(NULL) 与新建的 StringBuilder。
            // A path that fills the buffer may have been cut, so it is read again at full length.
            var copied = NativeMethods.DragQueryFile(h, i, sb, (uint)sb.Capacity);
            // copied is the length without the terminator, and a result of 0 or at least capacity
            // − 1 triggers the size query. For example, with capacity 1024 a 1023-character result
            // is read again after the buffer grows to required + 1.
            if (copied == 0 || copied >= sb.Capacity - 1)
            {
                var required = NativeMethods.DragQueryFile(h, i, null, 0);
                sb.EnsureCapacity((int)required + 1);
                NativeMethods.DragQueryFile(h, i, sb, (uint)sb.Capacity);
            }

            var path = sb.ToString();
            if (!string.IsNullOrWhiteSpace(path))
            {
                files.Add(path);
            }
        }

        // Blank entries are dropped, and a list with no paths becomes null, so TryReadSnapshot
        // treats it like missing files.
        return files.Count > 0 ? files : null;
    }

    /// <summary>
    /// Maps the foreground window to its process and returns the executable's name without
    /// extension, e.g. …\app.exe gives app. Any failure along the way, including an exception,
    /// yields null.
    /// </summary>
    private static string? TryGetForegroundProcessName()
    {
        try
        {
            var fg = NativeMethods.GetForegroundWindow();
            if (fg == IntPtr.Zero)
            {
                return null;
            }

            _ = NativeMethods.GetWindowThreadProcessId(fg, out var pid);
            if (pid == 0)
            {
                return null;
            }

            var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var sb = new StringBuilder(1024);
                var size = (uint)sb.Capacity;
                // size goes in as the buffer capacity and comes back as the number of characters
                // copied.
                if (!NativeMethods.QueryFullProcessImageName(h, 0, sb, ref size))
                {
                    return null;
                }

                var fullPath = sb.ToString();
                return string.IsNullOrWhiteSpace(fullPath)
                    ? null
                    : Path.GetFileNameWithoutExtension(fullPath);
            }
            finally
            {
                NativeMethods.CloseHandle(h);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the registered PNG format and falls back to CF_DIB converted to PNG. An oversize
    /// result at any check returns no bytes, with the source format and the oversized flag set. PNG
    /// data without a valid signature falls through to the DIB path, and if neither yields data
    /// every field is empty.
    /// </summary>
    private (byte[]? bytes, int? w, int? h, string? sourceFormat, bool oversized) TryReadImage()
    {
        if (_pngFormat is null)
        {
            _pngFormat = NativeMethods.RegisterClipboardFormat("PNG");
        }

        if (_pngFormat is not null && _pngFormat.Value > 0 && NativeMethods.IsClipboardFormatAvailable(_pngFormat.Value))
        {
            var bytes = ReadGlobalBytes(_pngFormat.Value, MaxImageBytes, out var pngOver);
            if (pngOver)
            {
                return (null, null, null, "PNG", true);
            }

            if (bytes is { Length: > 0 } && IsPngSignature(bytes))
            {
                TryPngSize(bytes, out var pw, out var ph);
                // Dimensions that cannot be read from the header come back null and pass this
                // check, so such a PNG is returned with null width and height.
                if (IsPixelExtentOversized(pw, ph))
                {
                    return (null, null, null, "PNG", true);
                }

                return (bytes, pw, ph, "PNG", false);
            }
        }

        if (NativeMethods.IsClipboardFormatAvailable(NativeMethods.CF_DIB))
        {
            var dib = ReadGlobalBytes(NativeMethods.CF_DIB, MaxImageBytes, out var dibOver);
            if (dibOver)
            {
                return (null, null, null, "DIB", true);
            }

            if (dib is { Length: > 0 })
            {
                // The header dimensions are checked before DibToPng, so an oversized image is
                // never decoded. The converted PNG is checked again in case the header could not
                // be read.
                if (TryDibDimensions(dib, out var dw, out var dh) && IsPixelExtentOversized(dw, dh))
                {
                    return (null, null, null, "DIB", true);
                }

                var png = DibToPng(dib);
                if (png is { Length: > 0 })
                {
                    TryPngSize(png, out var pw, out var ph);
                    if (IsPixelExtentOversized(pw, ph))
                    {
                        return (null, null, null, "DIB", true);
                    }

                    return (png, pw, ph, "DIB", false);
                }
            }
        }

        return (null, null, null, null, false);
    }

    /// <summary>
    /// Null or non-positive dimensions are ignored. With MaxImageEdge 16384, 20000 × 10 fails on
    /// width, while 10000 × 7000 passes both edges but its 70,000,000 pixels exceed 67,108,864. The
    /// product is taken in long so a raised MaxImageEdge cannot overflow int.
    /// </summary>
    private bool IsPixelExtentOversized(int? w, int? h)
    {
        if (w is > 0 && w.Value > MaxImageEdge)
        {
            return true;
        }

        if (h is > 0 && h.Value > MaxImageEdge)
        {
            return true;
        }

        if (w is > 0 && h is > 0 && (long)w.Value * h.Value > 67_108_864L)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the fixed eight-byte PNG file signature at the start of the data.
    /// </summary>
    private static bool IsPngSignature(byte[] png)
    {
        return png.Length >= 8 &&
               png[0] == 0x89 && png[1] == 0x50 && png[2] == 0x4E && png[3] == 0x47 &&
               png[4] == 0x0D && png[5] == 0x0A && png[6] == 0x1A && png[7] == 0x0A;
    }

    /// <summary>
    /// Reads width and height from the info header at the start of CF_DIB data. Returns false for
    /// data under 40 bytes, a header size under 40, or a non-positive dimension.
    /// </summary>
    private static bool TryDibDimensions(byte[] dib, out int width, out int height)
    {
        width = height = 0;
        if (dib.Length < 40)
        {
            return false;
        }

        var biSize = BitConverter.ToInt32(dib, 0);
        if (biSize < 40)
        {
            return false;
        }

        // BITMAPINFOHEADER: biWidth @ +4, biHeight @ +8（可为负表示自顶向下）
        width = BitConverter.ToInt32(dib, 4);
        height = Math.Abs(BitConverter.ToInt32(dib, 8));
        return width > 0 && height > 0;
    }

    /// <summary>
    /// The size is checked before locking, so data above maxBytes is never copied. oversized
    /// separates that case from a missing or empty block, which both return null with oversized
    /// false.
    /// </summary>
    private static byte[]? ReadGlobalBytes(uint format, int maxBytes, out bool oversized)
    {
        oversized = false;
        var h = NativeMethods.GetClipboardData(format);
        if (h == IntPtr.Zero)
        {
            return null;
        }

        var sz = (int)NativeMethods.GlobalSize(h).ToUInt32();
        if (sz <= 0)
        {
            return null;
        }

        if (sz > maxBytes)
        {
            oversized = true;
            return null;
        }

        var ptr = NativeMethods.GlobalLock(h);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var buf = new byte[sz];
            Marshal.Copy(ptr, buf, 0, sz);
            return buf;
        }
        finally
        {
            NativeMethods.GlobalUnlock(h);
        }
    }

    /// <summary>
    /// Requires the signature and an IHDR chunk type right after the chunk length at bytes 8–11,
    /// with width and height stored big-endian. For example, bytes 16–19 of 00 00 05 00 give width
    /// 1280. A value with the top bit set is negative as an int, and both results become null.
    /// </summary>
    private static void TryPngSize(byte[] png, out int? w, out int? h)
    {
        w = h = null;
        if (!IsPngSignature(png) || png.Length < 24)
        {
            return;
        }

        // IHDR 块：宽 @ +16、高 @ +20（大端）
        if (png[12] != 0x49 || png[13] != 0x48 || png[14] != 0x44 || png[15] != 0x52)
        {
            return;
        }

        w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        if (w is <= 0 || h is <= 0)
        {
            w = h = null;
        }
    }

    /// <summary>为 CF_DIB（BITMAPINFOHEADER + 可选调色板 + 像素）补上 14 字节 BMP 文件头后转为 PNG。</summary>
    private static byte[]? DibToPng(byte[] dib)
    {
        try
        {
            // Any failure, including a decode exception from System.Drawing, yields null, which
            // TryReadImage treats as no image.
            if (dib.Length < 40)
            {
                return null;
            }

            var biSize = BitConverter.ToInt32(dib, 0);
            if (biSize < 40 || biSize > dib.Length)
            {
                return null;
            }

            var width = BitConverter.ToInt32(dib, 4);
            var height = Math.Abs(BitConverter.ToInt32(dib, 8));
            var bitCount = BitConverter.ToInt16(dib, 14);
            var compression = BitConverter.ToInt32(dib, 16);

            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // BI_JPEG (4) / BI_PNG (5)：不做转换，直接放弃
            if (compression is 4 or 5)
            {
                return null;
            }

            // The colour table sits between the header and the pixels, so its size is needed for
            // the pixel offset. For example, 8 bits per pixel with biClrUsed 0 gives 1 << 8 = 256
            // entries × 4 = 1024 bytes. With a 40-byte header the pixels then start at 14 + 40 +
            // 1024 = 1078.
            var paletteBytes = 0;
            if (bitCount <= 8)
            {
                // BITMAPINFOHEADER：biClrUsed @ +32；0 表示 2^bitCount 项
                var clrUsed = BitConverter.ToInt32(dib, 32);
                var entries = clrUsed != 0 ? clrUsed : 1 << bitCount;
                if (entries < 0 || entries > 256)
                {
                    return null;
                }

                paletteBytes = entries * 4; // RGBQUAD
            }
            else if (compression == 3 && biSize == 40)
            {
                // BI_BITFIELDS：掩码在 BITMAPINFOHEADER 之后
                paletteBytes = 12;
            }

            // Rejects a header plus palette that would place the pixel offset beyond the end of
            // the data.
            if (14 + biSize + paletteBytes > 14 + dib.Length)
            {
                return null;
            }

            var pixelOffset = 14 + biSize + paletteBytes;
            var fileSize = 14 + dib.Length;

            // The 14-byte file header holds 'BM', the total file size at offset 2 and the pixel
            // offset at offset 10, written with BitConverter. Bytes 6–9 stay zero, and the DIB is
            // copied unchanged after the header.
            var bmp = new byte[fileSize];
            bmp[0] = 0x42; // 'B'
            bmp[1] = 0x4D; // 'M'
            BitConverter.TryWriteBytes(bmp.AsSpan(2, 4), fileSize);
            BitConverter.TryWriteBytes(bmp.AsSpan(10, 4), pixelOffset);
            Buffer.BlockCopy(dib, 0, bmp, 14, dib.Length);

            using var ms = new MemoryStream(bmp);
            // The bitmap is decoded from the memory stream with validateImageData false and
            // re-encoded as PNG into a second stream.
            using var img = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
            using var outMs = new MemoryStream();
            img.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
            var png = outMs.ToArray();
            return png.Length > 0 ? png : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Registers the shared class once per process under the static lock.
    /// ERROR_CLASS_ALREADY_EXISTS is accepted, so a class of this name already registered in the
    /// process counts as success.
    /// </summary>
    private void EnsureWindowClass()
    {
        lock (ClassLock)
        {
            if (_classRegistered)
            {
                return;
            }

            var wc = new NativeMethods.WNDCLASS
            {
                style = 0,
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(ClassWndProc),
                cbClsExtra = 0,
                cbWndExtra = 0,
                hInstance = NativeMethods.GetModuleHandle(null),
                hIcon = IntPtr.Zero,
                hCursor = IntPtr.Zero,
                hbrBackground = IntPtr.Zero,
                lpszMenuName = IntPtr.Zero,
                lpszClassName = WindowClassName
            };

            var atom = NativeMethods.RegisterClassW(ref wc);
            if (atom == 0)
            {
                var err = Marshal.GetLastWin32Error();
                const int ERROR_CLASS_ALREADY_EXISTS = 1410;
                if (err != ERROR_CLASS_ALREADY_EXISTS)
                {
                    throw new InvalidOperationException($"RegisterClassW failed (err={err}).");
                }
            }

            _classRegistered = true;
        }
    }

    /// <summary>
    /// Repeat calls do nothing. It marks the listener disposed before StopCore, so later Start
    /// calls throw and EnsureAlive returns false; the instance procedure reference is dropped after
    /// its route has been removed.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            StopCore();
            _wndProc = null;
        }
    }
}
