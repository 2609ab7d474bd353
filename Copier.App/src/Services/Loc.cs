/*
 * Holds two in-memory UI string tables, Chinese and English, and one static current-language value
 * that selects between them. Apply, or ApplyFromSettings at startup, sets that value, copies every
 * pair of the selected table into the running WPF application's resource dictionary, and then
 * raises LanguageChanged so listeners can refresh text that is not bound to those resources. Code
 * reads strings through T, which falls back to the other table and then to the key itself. Parse
 * and ToStorage convert between the settings text and the enum, and only En is recognised
 * explicitly; anything else counts as Chinese.
 */
namespace Copier.App.Services;

/// <summary>
/// Lightweight UI string localization (zh-CN default, en optional).
/// Strings are pushed into the application resources under their keys.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Only two languages exist. Zh is the field's initial value and the result Parse gives for
    /// anything it does not recognise.
    /// </summary>
    public enum Language
    {
        Zh,
        En,
    }

    /// <summary>
    /// Selects which table PushToAppResources and T read. It is private and is assigned only inside
    /// Apply, so every language change goes through that method and its resource push.
    /// </summary>
    private static Language _language = Language.Zh;

    /// <summary>
    /// Both tables are built once, when the class is first used, and never change afterwards. They
    /// use ordinal key comparison, so lookups are case-sensitive: "nav.general" would not find
    /// "Nav.General".
    /// </summary>
    private static readonly Dictionary<string, string> Zh = BuildZh();
    private static readonly Dictionary<string, string> En = BuildEn();

    /// <summary>
    /// Raised only by Apply when the language actually changes or the call is forced. It fires
    /// after the resources are pushed, so a handler that reads application resources or calls T
    /// already sees the new language.
    /// </summary>
    public static event Action? LanguageChanged;

    public static Language Current => _language;

    public static bool IsZh => _language == Language.Zh;

    /// <summary>
    /// Maps stored or user-entered text to a language by exact, case-insensitive match. Only "en",
    /// "english", "en-US" and "en-GB" give En. Null, empty, whitespace and every other value give
    /// Zh; for example "EN-us" gives En, while "fr" or "en-AU" give Zh.
    /// </summary>
    public static Language Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Language.Zh;
        if (text.Equals("en", StringComparison.OrdinalIgnoreCase)
            || text.Equals("english", StringComparison.OrdinalIgnoreCase)
            || text.Equals("en-US", StringComparison.OrdinalIgnoreCase)
            || text.Equals("en-GB", StringComparison.OrdinalIgnoreCase))
            return Language.En;
        return Language.Zh;
    }

    /// <summary>
    /// Counterpart of Parse for persisting the choice: En is stored as "en" and Zh as "zh".
    /// Parse("zh") reaches the final default branch and returns Zh, so a save-and-load round trip
    /// keeps the language.
    /// </summary>
    public static string ToStorage(Language language)
        => language == Language.En ? "en" : "zh";

    /// <summary>Switch UI language and refresh app resources.</summary>
    public static void Apply(Language language, bool force = false)
    {
        // When the language is unchanged and the call is not forced, the resources are still
        // re-pushed. That puts back any resource entries that were overwritten since, but
        // LanguageChanged is not raised, so listeners do not redo their work.
        if (!force && _language == language)
        {
            PushToAppResources();
            return;
        }

        // The order matters. The field is set first so that PushToAppResources picks the new
        // table, and listeners run last so that both the resources and T already return the new
        // language when they react.
        _language = language;
        PushToAppResources();
        try
        {
            // Handler exceptions are caught and discarded here. The field and the resources are
            // already updated at this point, so a failing listener cannot undo the language switch
            // or propagate to the caller.
            LanguageChanged?.Invoke();
        }
        catch
        {
            // listeners must not kill the host
        }
    }

    /// <summary>
    /// Forced so that resources are pushed and listeners notified at startup, even when the stored
    /// language equals the Zh already held in the field. An unset or unknown stored value leads to
    /// Zh through Parse.
    /// </summary>
    public static void ApplyFromSettings(string? storage)
        => Apply(Parse(storage), force: true);

    /// <summary>
    /// Writes each key/value pair of the current table into Application.Current.Resources,
    /// replacing any existing entry under the same key. Keys are only added or overwritten here,
    /// never removed. It returns quietly when there is no current application or no resource
    /// dictionary, and it swallows any exception.
    /// </summary>
    public static void PushToAppResources()
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app?.Resources is null)
                return;

            // Every value other than En selects the Chinese table, matching the default used by
            // Parse.
            var dict = _language == Language.En ? En : Zh;
            foreach (var kv in dict)
                app.Resources[kv.Key] = kv.Value;
        }
        catch
        {
            // non-WPF hosts (tests) — no-op
        }
    }

    /// <summary>
    /// Lookup for code-behind strings. It tries the current table, then the other language's table,
    /// then returns the key itself, so a missing key shows up as its name instead of throwing. For
    /// example, with En current and a key present only in the Chinese table, the Chinese text is
    /// returned.
    /// </summary>
    public static string T(string key)
    {
        var dict = _language == Language.En ? En : Zh;
        // A successful lookup in the current language ends the search. The cross-language fallback
        // runs only for keys this table lacks.
        if (dict.TryGetValue(key, out var v))
            return v;
        // Fall back to the other language for missing keys.
        return (_language == Language.En ? Zh : En).TryGetValue(key, out var zh) ? zh : key;
    }

    /// <summary>
    /// Fills {0}-style placeholders in the localized template with args. For example,
    /// T("Island.DeletedMany", 3) with En current gives "Deleted 3 items". A call that passes only
    /// a key binds to the single-argument overload above, not to this one.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        try
        {
            // string.Format throws when the template refers to a placeholder index beyond args, or
            // when its braces are malformed. The catch below handles either case.
            return string.Format(T(key), args);
        }
        catch
        {
            // On a formatting failure, the raw template is returned with its placeholders still
            // visible, rather than an exception reaching the caller.
            return T(key);
        }
    }

    /// <summary>
    /// Chinese table and the default language. Templates containing {0} are meant for the params
    /// overload of T. PushToAppResources writes only the keys present in the selected table. A key
    /// missing here would therefore keep whatever resource text was pushed before, even though T
    /// would still fall back to English for it.
    /// </summary>
    private static Dictionary<string, string> BuildZh() =>
        new(StringComparer.Ordinal)
        {
            // Settings window
            ["Settings.Title"] = "设置",
            ["Settings.Nav"] = "设置",
            ["Nav.General"] = "常规",
            ["Nav.Hotkeys"] = "快捷键",
            ["Nav.Island"] = "岛",
            ["Nav.History"] = "历史",
            ["Nav.Privacy"] = "隐私",
            ["Nav.About"] = "关于",
            ["General.Heading"] = "常规",
            ["General.Theme"] = "主题",
            ["General.ThemeSystem"] = "跟随系统",
            ["General.ThemeLight"] = "浅色",
            ["General.ThemeDark"] = "深色",
            ["General.ThemeHelp"] = "浅色为白底日间主题；深色为夜间主题。选择「跟随系统」时随 Windows 外观切换。",
            ["General.Language"] = "语言",
            ["General.LanguageZh"] = "中文",
            ["General.LanguageEn"] = "English",
            ["General.LanguageHelp"] = "切换后立即应用于剪贴岛（Follow / Top Morph）与设置页。",
            ["General.StartWithWindows"] = "开机时启动 Copier",
            ["General.StartHelp"] = "推荐开启。写入开机启动项；登录后仅托盘后台运行。桌面快捷方式双击会打开剪贴岛与设置。",
            ["General.DesktopShortcut"] = "在桌面创建快捷方式",
            ["General.DesktopHelp"] = "双击桌面上的 Copier 图标即可打开剪贴岛并进入设置（无需只靠右下角托盘）。",
            ["General.DesktopOk"] = "已在桌面创建快捷方式：{0}",
            ["General.DesktopFail"] = "创建桌面快捷方式失败：{0}",
            ["Hotkeys.Heading"] = "快捷键",
            ["Hotkeys.Summon"] = "召唤剪贴岛",
            ["Hotkeys.FilterNext"] = "类型筛选 · 下一个",
            ["Hotkeys.FilterPrev"] = "类型筛选 · 上一个",
            ["Hotkeys.Change"] = "更改",
            ["Hotkeys.Cancel"] = "取消",
            ["Hotkeys.Reset"] = "恢复默认快捷键",
            ["Hotkeys.Help"] = "召唤为全局快捷键（需含 Alt / Ctrl / Win）。不可占用 Ctrl+C/V、Alt+Tab/F4、Win+L 等；Ctrl+X 等可自定义。类型筛选仅在岛打开时生效。",
            ["Hotkeys.Recording"] = "按下新快捷键…",
            ["Hotkeys.ResetDone"] = "已恢复默认：召唤 Alt+V，筛选 Shift+→ / Shift+←。",
            ["Hotkeys.SummonNeedMod"] = "召唤键必须包含 Alt、Ctrl 或 Win 修饰键（例如 Alt+V）。",
            ["Hotkeys.Deny.ClipboardCv"] = "不能占用 Ctrl+C / Ctrl+V（复制/粘贴）。请换一组，例如 Ctrl+X 或 Alt+V。",
            ["Hotkeys.Deny.System"] = "不能占用系统快捷键 {0}。请换一组。",
            ["Hotkeys.Deny.Generic"] = "无法使用快捷键 {0}。请换一组（需含 Alt/Ctrl/Win）。",
            ["Hotkeys.SummonSet"] = "召唤快捷键已设为 {0}。",
            ["Hotkeys.Cancelled"] = "已取消录制。",
            ["Island.Heading"] = "岛的形态与位置",
            ["Island.Help"] = "选择灵动岛出现方式。切换后保存到本机；下次召唤使用新形态。若岛正打开会先收起。",
            ["Island.Follow"] = "跟随鼠标（竖向列表）",
            ["Island.FollowHelp"] = "在光标附近弹出窄岛，适合多屏快速粘贴。",
            ["Island.TopMorph"] = "屏幕顶部（宽栏预览）",
            ["Island.TopMorphHelp"] = "贴顶宽玻璃栏，横向预览多条历史。",
            ["Island.GlassDepth"] = "玻璃深度",
            ["Island.GlassDepthHelp"] = "调节岛外壳的不透明度。越浅越透明（能更多透出桌面），越深越实。拖动滑条立即生效并保存。",
            ["Island.GlassShallow"] = "浅",
            ["Island.GlassDeep"] = "深",
            ["Island.GlassDepthValue"] = "当前深度 {0}",
            ["Island.GlassDepthApplied"] = "玻璃深度已设为 {0}。",
            ["Island.PasteMode"] = "粘贴模式",
            ["Island.Continuous"] = "连贴模式（粘贴后焦点回到剪贴岛）",
            ["Island.ContinuousHelp"] = "关闭时为单次模式（默认）：粘贴后焦点留在你正在编辑的窗口。开启后可连续用方向键 / Enter 再贴下一项，无需重新点击岛或再次召唤。",
            ["Island.FollowApplied"] = "已切换：跟随鼠标（竖岛）。下次召唤生效。",
            ["Island.TopApplied"] = "已切换：屏幕顶部宽栏。下次召唤生效。",
            ["Island.ContinuousOn"] = "已开启连贴：粘贴后焦点回到剪贴岛，可继续 ↑↓ / Enter。",
            ["Island.ContinuousOff"] = "已开启单次粘贴：粘贴后焦点留在编辑页。",
            ["Island.BarWidth"] = "顶部宽栏长度",
            ["Island.BarWidthHelp"] = "仅「屏幕顶部」形态生效。按当前显示器工作区宽度的百分比设置栏长；100% 为几乎铺满（两侧留白）。",
            ["Island.BarWidthValue"] = "当前：{0}%",
            ["Island.BarWidthApplied"] = "顶部宽栏长度已设为 {0}%。下次召唤或切换到顶部形态时生效。",
            ["History.Heading"] = "历史记录",
            ["History.Count"] = "已存储条目：{0}",
            ["History.DataPath"] = "数据存储路径",
            ["History.Browse"] = "浏览…",
            ["History.Apply"] = "应用",
            ["History.ResetPath"] = "恢复默认",
            ["History.PathHelp"] = "更改路径后可能需要重启应用才能生效；现有历史不会自动迁移到新目录。settings.json 仍保存在默认目录。",
            ["History.KeepPins"] = "清空时保留钉住项",
            ["History.Clear"] = "清空历史…",
            ["History.RetentionEnabled"] = "按天自动清理（关闭仅关闭按天清理，条数上限始终生效）",
            ["History.RetentionDays"] = "保留天数",
            ["History.RetentionHelp"] = "按「最近使用」时间清理未钉住的条目。关闭开关不会突破免费/终身条数上限。",
            ["History.RetentionPinsNote"] = "钉住的条目不会被自动清理（按天或条数上限 FIFO）。",
            ["History.Days7"] = "7 天",
            ["History.Days30"] = "30 天",
            ["History.Days90"] = "90 天",
            ["History.DaysForever"] = "永久（仅条数上限）",
            ["History.RetentionApplied"] = "自动保留设置已保存。",
            ["Privacy.Heading"] = "隐私",
            ["Privacy.Excluded"] = "排除的应用（进程名）",
            ["Privacy.Add"] = "添加",
            ["Privacy.Remove"] = "移除",
            ["Privacy.ResetExclusions"] = "恢复默认排除列表",
            ["About.Heading"] = "关于",
            ["About.License"] = "许可证激活",
            ["About.Activate"] = "激活",
            ["About.Price"] = "¥20 · 一次购买 · 永久使用。激活需联网登记设备席位（最多 3 台）。",
            ["About.TierFree"] = "档位：免费（最多 10 条）",
            ["About.TierLifetime"] = "档位：终身",

            // Island UI
            ["Island.SearchPlaceholder"] = "搜索已复制的内容…",
            ["Island.ClearSearch"] = "清除",
            ["Island.SectionPinned"] = "钉住",
            ["Island.SectionRecent"] = "最近",
            ["Island.ChipAll"] = "全部",
            ["Island.ChipText"] = "文本",
            ["Island.ChipImage"] = "图片",
            ["Island.ChipFiles"] = "文件",
            ["Island.ChipHtml"] = "HTML",
            ["Island.ChipColor"] = "颜色",
            ["Island.ChipLink"] = "链接",
            ["Island.PinTip"] = "已钉住 · Shift+Enter 取消",
            ["Island.EmptyNone"] = "还没有剪贴记录 — 先复制点什么",
            ["Island.EmptyNoMatch"] = "无匹配项",
            ["Island.PinnedOn"] = "已钉住（Shift+Enter 可取消）",
            ["Island.PinnedOff"] = "已取消钉住",
            ["Island.Deleted"] = "已删除",
            ["Island.DeletedMany"] = "已删除 {0} 项",
            ["Island.MenuDelete"] = "删除",
            ["Island.HistoryNotPersisted"] = "历史未持久化 — 仅本次会话内存",

            // Tray
            ["Tray.Open"] = "打开 Copier ({0})",
            ["Tray.Settings"] = "设置…",
            ["Tray.Pause"] = "暂停收录",
            ["Tray.Resume"] = "继续收录",
            ["Tray.Exit"] = "退出",
            ["Tray.TipPaused"] = "Copier（已暂停）",
            ["Tray.TipRunning"] = "Copier — {0} 打开",
            ["Tray.RunningTitle"] = "Copier 已在运行",
            ["Tray.RunningBody"] = "请点任务栏右下角「^ 显示隐藏的图标」找蓝色 C（或默认应用图标）打开剪贴岛。",
            ["Tray.Started"] = "Copier 已启动",
            ["Tray.Opened"] = "已打开。",
            ["Tray.Welcome"] = "欢迎使用 Copier",
            ["Tray.CapturePaused"] = "已暂停收录",
            ["Tray.CaptureResumed"] = "已恢复收录",
            ["Lang.Applied"] = "界面语言已切换。",
        };

    /// <summary>
    /// English table, laid out with the same keys and in the same groups as the Chinese table. The
    /// two language-name entries keep each language's native spelling in both tables, so each
    /// option stays recognisable whichever language is active.
    /// </summary>
    private static Dictionary<string, string> BuildEn() =>
        new(StringComparer.Ordinal)
        {
            ["Settings.Title"] = "Settings",
            ["Settings.Nav"] = "Settings",
            ["Nav.General"] = "General",
            ["Nav.Hotkeys"] = "Hotkeys",
            ["Nav.Island"] = "Island",
            ["Nav.History"] = "History",
            ["Nav.Privacy"] = "Privacy",
            ["Nav.About"] = "About",
            ["General.Heading"] = "General",
            ["General.Theme"] = "Theme",
            ["General.ThemeSystem"] = "System",
            ["General.ThemeLight"] = "Light",
            ["General.ThemeDark"] = "Dark",
            ["General.ThemeHelp"] = "Light is a bright day theme; Dark is night. System follows Windows appearance.",
            ["General.Language"] = "Language",
            ["General.LanguageZh"] = "中文",
            ["General.LanguageEn"] = "English",
            ["General.LanguageHelp"] = "Applies immediately to the clipboard island (Follow / Top Morph) and Settings.",
            ["General.StartWithWindows"] = "Start Copier with Windows",
            ["General.StartHelp"] = "Recommended. Registers a startup entry; runs in the tray after sign-in. Double-click the desktop shortcut to open the island and Settings.",
            ["General.DesktopShortcut"] = "Create desktop shortcut",
            ["General.DesktopHelp"] = "Double-click the Copier icon on the desktop to open the island and Settings (not only the tray).",
            ["General.DesktopOk"] = "Desktop shortcut created: {0}",
            ["General.DesktopFail"] = "Could not create desktop shortcut: {0}",
            ["Hotkeys.Heading"] = "Hotkeys",
            ["Hotkeys.Summon"] = "Summon island",
            ["Hotkeys.FilterNext"] = "Type filter · next",
            ["Hotkeys.FilterPrev"] = "Type filter · previous",
            ["Hotkeys.Change"] = "Change",
            ["Hotkeys.Cancel"] = "Cancel",
            ["Hotkeys.Reset"] = "Reset hotkeys to defaults",
            ["Hotkeys.Help"] = "Summon is global (needs Alt/Ctrl/Win). Ctrl+C/V, Alt+Tab/F4, Win+L are blocked; Ctrl+X etc. are allowed. Type filters only while the island is open.",
            ["Hotkeys.Recording"] = "Press new shortcut…",
            ["Hotkeys.ResetDone"] = "Defaults restored: summon Alt+V, filters Shift+→ / Shift+←.",
            ["Hotkeys.SummonNeedMod"] = "Summon must include Alt, Ctrl, or Win (e.g. Alt+V).",
            ["Hotkeys.Deny.ClipboardCv"] = "Cannot take Ctrl+C / Ctrl+V (copy/paste). Try Ctrl+X or Alt+V.",
            ["Hotkeys.Deny.System"] = "Cannot take system shortcut {0}. Pick another.",
            ["Hotkeys.Deny.Generic"] = "Cannot use {0}. Need Alt/Ctrl/Win (e.g. Alt+V).",
            ["Hotkeys.SummonSet"] = "Summon hotkey set to {0}.",
            ["Hotkeys.Cancelled"] = "Recording cancelled.",
            ["Island.Heading"] = "Island layout",
            ["Island.Help"] = "Choose how the island appears. Saved locally; next summon uses the new layout. If open, it will close first.",
            ["Island.Follow"] = "Follow cursor (vertical list)",
            ["Island.FollowHelp"] = "Narrow island near the cursor — great for multi-monitor paste.",
            ["Island.TopMorph"] = "Top of screen (wide previews)",
            ["Island.TopMorphHelp"] = "Wide glass tray at the top with horizontal history cards.",
            ["Island.GlassDepth"] = "Glass depth",
            ["Island.GlassDepthHelp"] = "Island shell opacity. Shallow = more transparent (desktop shows through); deep = more solid. Applies and saves immediately.",
            ["Island.GlassShallow"] = "Shallow",
            ["Island.GlassDeep"] = "Deep",
            ["Island.GlassDepthValue"] = "Depth {0}",
            ["Island.GlassDepthApplied"] = "Glass depth set to {0}.",
            ["Island.PasteMode"] = "Paste mode",
            ["Island.Continuous"] = "Continuous paste (focus returns to island)",
            ["Island.ContinuousHelp"] = "Off = single paste (default): focus stays in your editor. On = keep using ↑↓ / Enter to paste more without re-clicking or re-summoning.",
            ["Island.FollowApplied"] = "Switched: follow cursor (vertical). Takes effect on next summon.",
            ["Island.TopApplied"] = "Switched: top wide tray. Takes effect on next summon.",
            ["Island.ContinuousOn"] = "Continuous paste on: focus returns to the island after paste.",
            ["Island.ContinuousOff"] = "Single paste on: focus stays in the editor after paste.",
            ["Island.BarWidth"] = "Top Morph bar width",
            ["Island.BarWidthHelp"] = "Applies only to the top-of-screen layout. Percentage of the current monitor work area (minus side padding). 100% is nearly full-width.",
            ["Island.BarWidthValue"] = "Current: {0}%",
            ["Island.BarWidthApplied"] = "Top Morph bar width set to {0}%. Applies on next summon or when switching to top layout.",
            ["History.Heading"] = "History",
            ["History.Count"] = "Stored items: {0}",
            ["History.DataPath"] = "Data folder",
            ["History.Browse"] = "Browse…",
            ["History.Apply"] = "Apply",
            ["History.ResetPath"] = "Reset default",
            ["History.PathHelp"] = "Changing the path may require a restart; existing history is not migrated. settings.json stays in the default folder.",
            ["History.KeepPins"] = "Keep pinned items when clearing",
            ["History.Clear"] = "Clear history…",
            ["History.RetentionEnabled"] = "Auto-clean by age (off only disables day purge; item cap always applies)",
            ["History.RetentionDays"] = "Keep for",
            ["History.RetentionHelp"] = "Removes unpinned items by last-used time. Turning this off does not raise Free/Lifetime item limits.",
            ["History.RetentionPinsNote"] = "Pinned items are never auto-removed (by age or by item-cap FIFO).",
            ["History.Days7"] = "7 days",
            ["History.Days30"] = "30 days",
            ["History.Days90"] = "90 days",
            ["History.DaysForever"] = "Forever (item cap only)",
            ["History.RetentionApplied"] = "Retention settings saved.",
            ["Privacy.Heading"] = "Privacy",
            ["Privacy.Excluded"] = "Excluded apps (process name)",
            ["Privacy.Add"] = "Add",
            ["Privacy.Remove"] = "Remove",
            ["Privacy.ResetExclusions"] = "Reset exclusions to defaults",
            ["About.Heading"] = "About",
            ["About.License"] = "License activation",
            ["About.Activate"] = "Activate",
            ["About.Price"] = "¥20 · one-time · lifetime. Activation needs network to register a device seat (max 3 PCs).",
            ["About.TierFree"] = "Tier: Free (10 items)",
            ["About.TierLifetime"] = "Tier: Lifetime",
            ["Island.SearchPlaceholder"] = "Search copied items…",
            ["Island.ClearSearch"] = "Clear",
            ["Island.SectionPinned"] = "Pinned",
            ["Island.SectionRecent"] = "Recent",
            ["Island.ChipAll"] = "All",
            ["Island.ChipText"] = "Text",
            ["Island.ChipImage"] = "Image",
            ["Island.ChipFiles"] = "Files",
            ["Island.ChipHtml"] = "HTML",
            ["Island.ChipColor"] = "Color",
            ["Island.ChipLink"] = "Link",
            ["Island.PinTip"] = "Pinned · Shift+Enter to unpin",
            ["Island.EmptyNone"] = "No clipboard items yet — copy something",
            ["Island.EmptyNoMatch"] = "No matches",
            ["Island.PinnedOn"] = "Pinned (Shift+Enter to unpin)",
            ["Island.PinnedOff"] = "Unpinned",
            ["Island.Deleted"] = "Deleted",
            ["Island.DeletedMany"] = "Deleted {0} items",
            ["Island.MenuDelete"] = "Delete",
            ["Island.HistoryNotPersisted"] = "History not persisted — session memory only",
            ["Tray.Open"] = "Open Copier ({0})",
            ["Tray.Settings"] = "Settings…",
            ["Tray.Pause"] = "Pause capture",
            ["Tray.Resume"] = "Resume capture",
            ["Tray.Exit"] = "Exit",
            ["Tray.TipPaused"] = "Copier (paused)",
            ["Tray.TipRunning"] = "Copier — {0} to open",
            ["Tray.RunningTitle"] = "Copier is running",
            ["Tray.RunningBody"] = "Open the tray overflow (^) and click the blue C icon to open the clipboard island.",
            ["Tray.Started"] = "Copier started",
            ["Tray.Opened"] = "Opened.",
            ["Tray.Welcome"] = "Welcome to Copier",
            ["Tray.CapturePaused"] = "Capture paused",
            ["Tray.CaptureResumed"] = "Capture resumed",
            ["Lang.Applied"] = "Interface language updated.",
        };
}
