/*
 * Keeps the clipboard-history lists behind the island view. One flat list drives keyboard
 * indexing, alongside pinned, recent and search-result section collections. RebuildVisible refills
 * all four from the history repository whenever the search text, the facet or the type tab
 * changes. Selection is a single index into the flat list, copied onto each row's IsSelected flag.
 * Multi-selection is a set of uuids plus an anchor index for range picks, so it survives rows
 * being rebuilt as new objects. A stale flag lets opening the island skip re-querying unless pin,
 * delete, MarkListStale or closing with a query has set it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Copier.App.Services;
using Copier.Core.Licensing;
using Copier.Core.Models;
using Copier.Core.Storage;

namespace Copier.App.ViewModels;

/// <summary>灵动岛主界面 ViewModel：搜索、列表、键盘选择。</summary>
public sealed class IslandViewModel : INotifyPropertyChanged
{
    private readonly IHistoryRepository _repo;
    private readonly ILicenseGate? _license;
    private readonly BlobStore? _blobs;

    private string _searchText = string.Empty;
    private int _selectedIndex = -1;
    private string _statusText = string.Empty;
    private bool _listStale = true;
    private SearchFilter? _activeFilter;
    private TypeFilterKind _typeFilter;
    private bool _historyNotPersisted;
    private bool _isPreviewOpen;
    private bool _isTopMorphLayout;

    /// <summary>
    /// Multi-selection is keyed by uuid with ordinal comparison, not by row index, so the flags can
    /// be reapplied to freshly built rows after any rebuild.
    /// </summary>
    private readonly HashSet<string> _multiSelectedUuids = new(StringComparer.Ordinal);
    /// <summary>
    /// Index into VisibleItems where a range selection starts; -1 means no anchor.
    /// </summary>
    private int _multiAnchorIndex = -1;

    public IslandViewModel(IHistoryRepository repo, ILicenseGate? license = null, BlobStore? blobs = null)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _license = license;
        _blobs = blobs;
        VisibleItems = new ObservableCollection<ClipRowViewModel>();
        PinnedItems = new ObservableCollection<ClipRowViewModel>();
        RecentItems = new ObservableCollection<ClipRowViewModel>();
        SearchResults = new ObservableCollection<ClipRowViewModel>();
        // 启动只建一次列表（之后 Island 淡入时不再整表重建）。
        RebuildVisible();
        _listStale = false;
    }

    /// <summary>临时搜索过滤条件。</summary>
    public SearchFilter? ActiveFilter
    {
        get => _activeFilter;
        set
        {
            // Only the facet changes and the list is rebuilt; _typeFilter is left as it was.
            _activeFilter = SearchFilter.OrNull(value);
            RebuildVisible();
            OnPropertyChanged();
        }
    }

    /// <summary>当前类型过滤。</summary>
    public TypeFilterKind TypeFilter
    {
        get => _typeFilter;
        set
        {
            // The facet is replaced and the list rebuilt only when the kind actually changes, so
            // picking the same tab again just re-raises notifications. A new kind overwrites any
            // facet set through ActiveFilter. Link filters by RequireLink instead of an item type,
            // and All (or any unlisted kind) clears the facet to null.
            var changed = _typeFilter != value;
            _typeFilter = value;
            if (changed)
            {
                _activeFilter = value switch
                {
                    TypeFilterKind.Text => new SearchFilter { ItemType = ClipItemType.Text },
                    TypeFilterKind.Image => new SearchFilter { ItemType = ClipItemType.Image },
                    TypeFilterKind.Files => new SearchFilter { ItemType = ClipItemType.Files },
                    TypeFilterKind.Html => new SearchFilter { ItemType = ClipItemType.Html },
                    TypeFilterKind.Color => new SearchFilter { ItemType = ClipItemType.Color },
                    TypeFilterKind.Link => new SearchFilter { RequireLink = true },
                    _ => null,
                };
                RebuildVisible();
                OnPropertyChanged(nameof(ActiveFilter));
            }

            // All seven IsFilter flags are raised each time because any one of them may have
            // flipped.
            OnPropertyChanged(nameof(TypeFilter));
            OnPropertyChanged(nameof(IsFilterAll));
            OnPropertyChanged(nameof(IsFilterText));
            OnPropertyChanged(nameof(IsFilterImage));
            OnPropertyChanged(nameof(IsFilterFiles));
            OnPropertyChanged(nameof(IsFilterHtml));
            OnPropertyChanged(nameof(IsFilterColor));
            OnPropertyChanged(nameof(IsFilterLink));
        }
    }

    public bool IsFilterAll => _typeFilter == TypeFilterKind.All;
    public bool IsFilterText => _typeFilter == TypeFilterKind.Text;
    public bool IsFilterImage => _typeFilter == TypeFilterKind.Image;
    public bool IsFilterFiles => _typeFilter == TypeFilterKind.Files;
    public bool IsFilterHtml => _typeFilter == TypeFilterKind.Html;
    public bool IsFilterColor => _typeFilter == TypeFilterKind.Color;
    public bool IsFilterLink => _typeFilter == TypeFilterKind.Link;

    public bool HistoryNotPersisted
    {
        get => _historyNotPersisted;
        set
        {
            if (_historyNotPersisted == value)
            {
                return;
            }

            _historyNotPersisted = value;
            OnPropertyChanged();
            // A status message that is already shown is kept; the not-persisted notice only fills
            // an empty status line.
            if (value && string.IsNullOrEmpty(_statusText))
            {
                StatusText = Loc.T("Island.HistoryNotPersisted");
            }
        }
    }

    /// <summary>扁平可见列表（键盘索引 / 行计数）；有搜索词时与 <see cref="SearchResults"/> 相同。</summary>
    public ObservableCollection<ClipRowViewModel> VisibleItems { get; }

    /// <summary>置顶段。</summary>
    public ObservableCollection<ClipRowViewModel> PinnedItems { get; }

    /// <summary>最近段（空查询时）。</summary>
    public ObservableCollection<ClipRowViewModel> RecentItems { get; }

    /// <summary>有查询时的搜索结果段。</summary>
    public ObservableCollection<ClipRowViewModel> SearchResults { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value)
            {
                return;
            }

            _searchText = value;
            OnPropertyChanged();
            RebuildVisible();
        }
    }

    /// <summary>与 pinned/recent/search 平铺后的索引一致。</summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The value is clamped into the flat list, e.g. with 5 rows a value of 7 becomes 4 and
            // a value of -3 becomes 0; an empty list always gives -1.
            var next = VisibleItems.Count == 0 ? -1 : Math.Clamp(value, 0, VisibleItems.Count - 1);
            // Rows are rebuilt as new objects, so the flags and SelectedItem are resynced even when
            // the index itself did not move.
            if (_selectedIndex == next)
            {
                SyncSelectionFlags();
                OnPropertyChanged(nameof(SelectedItem));
                return;
            }

            _selectedIndex = next;
            // The anchor follows plain selection only while nothing is multi-selected, so a later
            // range pick extends from the last single selection.
            if (_multiSelectedUuids.Count == 0 && next >= 0)
            {
                _multiAnchorIndex = next;
            }

            SyncSelectionFlags();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedItem));
        }
    }

    public ClipRowViewModel? SelectedItem =>
        _selectedIndex >= 0 && _selectedIndex < VisibleItems.Count ? VisibleItems[_selectedIndex] : null;

    public bool IsMultiSelecting => _multiSelectedUuids.Count > 0;

    public int MultiSelectedCount => _multiSelectedUuids.Count;

    public bool HasQuery => !string.IsNullOrWhiteSpace(_searchText);

    public bool ShowPinnedSection => !HasQuery && PinnedItems.Count > 0;

    public bool ShowRecentHeader => !HasQuery && RecentItems.Count > 0;

    /// <summary>pinned 段行数。</summary>
    public int PinnedCount => PinnedItems.Count;

    /// <summary>
    /// "No items" is shown only for an empty query on the All tab; an empty list under a query or a
    /// type tab shows "no match" instead.
    /// </summary>
    public string EmptyHint =>
        VisibleItems.Count != 0
            ? string.Empty
            : (!HasQuery && _typeFilter == TypeFilterKind.All ? Loc.T("Island.EmptyNone") : Loc.T("Island.EmptyNoMatch"));

    /// <summary>分段标题文案（随 UI 语言重载刷新）。</summary>
    public string SectionPinnedLabel => Loc.T("Island.SectionPinned");
    public string SectionRecentLabel => Loc.T("Island.SectionRecent");

    /// <summary>展开态搜索框提示。</summary>
    public string SearchPlaceholderText => Loc.T("Island.SearchPlaceholder");

    /// <summary>状态行（复制/删除等反馈）。查询仍由 <see cref="SearchText"/> 驱动。</summary>
    public string StatusText
    {
        get => _statusText;
        set
        {
            if (_statusText == value)
            {
                return;
            }

            _statusText = value;
            OnPropertyChanged();
        }
    }

    public bool ShowFreeTierTip => false;

    public string FreeTierTip => string.Empty;

    public string FooterHints => string.Empty;

    public bool IsPreviewOpen
    {
        get => _isPreviewOpen;
        set
        {
            if (_isPreviewOpen == value)
            {
                return;
            }

            _isPreviewOpen = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FooterHints));
        }
    }

    /// <summary>是否为顶边形变布局。</summary>
    public bool IsTopMorphLayout
    {
        get => _isTopMorphLayout;
        set
        {
            if (_isTopMorphLayout == value)
            {
                return;
            }

            _isTopMorphLayout = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnIslandOpening()
    {
        IsPreviewOpen = false;
        ClearMultiSelect();
        if (!HistoryNotPersisted)
        {
            StatusText = string.Empty;
        }
        else if (string.IsNullOrEmpty(StatusText))
        {
            StatusText = Loc.T("Island.HistoryNotPersisted");
        }

        // The backing field is cleared directly to avoid the SearchText setter's rebuild; the list
        // is rebuilt at most once, by Refresh below.
        bool queryWasNonEmpty = !string.IsNullOrEmpty(_searchText);
        if (queryWasNonEmpty)
        {
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(HasQuery));
        }

        if (_listStale || queryWasNonEmpty)
        {
            Refresh();
        }
        else
        {
            // When the list is neither stale nor filtered by a query, the existing rows are reused
            // and only the selection goes back to the top.
            SelectedIndex = VisibleItems.Count > 0 ? 0 : -1;
            OnPropertyChanged(nameof(EmptyHint));
        }
    }

    public void OnIslandClosed()
    {
        // A query is cleared without rebuilding, and the list is marked stale so the next opening
        // re-queries instead of showing search results under an empty box.
        if (!string.IsNullOrEmpty(_searchText))
        {
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(HasQuery));
            _listStale = true;
        }
        IsPreviewOpen = false;
        ClearMultiSelect();
    }

    /// <summary>重新从仓库拉取并覆盖当前过滤词下的列表。</summary>
    public void Refresh()
    {
        // Rebuilds from the repository and clears the stale flag, so the next opening can reuse
        // these rows.
        RebuildVisible();
        _listStale = false;
        OnPropertyChanged(nameof(ShowFreeTierTip));
        OnPropertyChanged(nameof(FreeTierTip));
    }

    /// <summary>标记列表过期，下次打开时再拉库。</summary>
    public void MarkListStale()
    {
        _listStale = true;
    }

    /// <summary>主题变化后强制刷新所有行的选中状态。</summary>
    public void NotifyThemeChanged()
    {
        // Each row's IsSelected is set false and then to its real value, so the selected row goes
        // through a change even when its flag was already true.
        SyncSelectionFlags();
        var idx = _selectedIndex;
        for (var i = 0; i < VisibleItems.Count; i++)
        {
            VisibleItems[i].IsSelected = false;
            VisibleItems[i].IsSelected = i == idx;
        }
    }

    public void NotifyLicenseChanged()
    {
        OnPropertyChanged(nameof(ShowFreeTierTip));
        OnPropertyChanged(nameof(FreeTierTip));
    }

    /// <summary>
    /// ↑ / ↓：从无选中态进入列表。
    /// 向下 → 第 1 项；向上 → 末项。已在列表内时夹紧移动。
    /// </summary>
    public void MoveSelection(int delta)
    {
        // With no selection, down enters at the first row and up at the last: with 4 rows, +1
        // gives 0 and -1 gives 3. Otherwise the setter clamps, so moving past either end stays on
        // the end row.
        if (VisibleItems.Count == 0)
        {
            SelectedIndex = -1;
            return;
        }

        if (SelectedIndex < 0)
        {
            SelectedIndex = delta > 0 ? 0 : VisibleItems.Count - 1;
            return;
        }

        SelectedIndex += delta;
    }

    /// <summary>
    /// Tab / Shift+Tab 循环切换 type tab。
    /// </summary>
    public void CycleTypeFilter(int delta)
    {
        var order = FilterCycleOrder;
        var n = order.Length;
        var idx = Array.IndexOf(order, _typeFilter);
        if (idx < 0)
        {
            idx = 0;
        }

        // The double modulo keeps negative deltas in range: from All (0) with delta -1 and 7
        // kinds, (-1 % 7 + 7) % 7 = 6, which wraps to Link.
        idx = ((idx + delta) % n + n) % n;
        TypeFilter = order[idx];
    }

    /// <summary>
    /// Fixes the Tab order; a current kind missing from this array is treated as index 0 before
    /// stepping.
    /// </summary>
    private static readonly TypeFilterKind[] FilterCycleOrder =
    {
        TypeFilterKind.All,
        TypeFilterKind.Text,
        TypeFilterKind.Image,
        TypeFilterKind.Files,
        TypeFilterKind.Html,
        TypeFilterKind.Color,
        TypeFilterKind.Link,
    };

    /// <summary>
    /// 回车：返回当前选中行，由宿主激活。
    /// </summary>
    public ClipRowViewModel? ConfirmSelection()
    {
        return SelectedItem;
    }

    /// <summary>按可见列表下标取行（越界返回 null）。</summary>
    public ClipRowViewModel? ItemAtVisibleIndex(int zeroBased)
    {
        if (zeroBased < 0 || zeroBased >= VisibleItems.Count)
        {
            return null;
        }

        return VisibleItems[zeroBased];
    }

    /// <summary>点击某行后同步选中下标（用于回车对齐）。</summary>
    public void SelectByItem(ClipRowViewModel row)
    {
        // A row that is not found in VisibleItems leaves selection and anchor untouched.
        var i = VisibleItems.IndexOf(row);
        if (i < 0)
        {
            return;
        }

        SelectedIndex = i;
        // Also needed when the index did not move, because the setter returns early in that case
        // without touching the anchor.
        if (_multiSelectedUuids.Count == 0)
        {
            _multiAnchorIndex = i;
        }
    }

    /// <summary>切换选中行置顶。</summary>
    public bool TogglePinSelected()
    {
        var row = SelectedItem;
        if (row is null)
        {
            return false;
        }

        var uuid = row.Item.Uuid;
        var next = !row.IsPinned;
        // If the repository refuses the change, the list and status stay as they were.
        if (!_repo.SetPinned(uuid, next))
        {
            return false;
        }

        // Pinning moves the row to the other section, so its flat index changes; after the rebuild
        // it is found again by uuid and reselected.
        _listStale = true;
        Refresh();
        for (var i = 0; i < VisibleItems.Count; i++)
        {
            if (VisibleItems[i].Item.Uuid == uuid)
            {
                SelectedIndex = i;
                break;
            }
        }

        StatusText = next ? Loc.T("Island.PinnedOn") : Loc.T("Island.PinnedOff");
        return true;
    }

    /// <summary>同 <see cref="DeleteSelectedItems"/>。</summary>
    public bool DeleteSelected() => DeleteSelectedItems();

    public bool IsUuidMultiSelected(string? uuid) =>
        !string.IsNullOrEmpty(uuid) && _multiSelectedUuids.Contains(uuid);

    public bool ClearMultiSelect()
    {
        // Returns whether anything was cleared; with no set entries and no anchor it raises no
        // notifications.
        if (_multiSelectedUuids.Count == 0 && _multiAnchorIndex < 0)
        {
            return false;
        }

        _multiSelectedUuids.Clear();
        _multiAnchorIndex = -1;
        SyncMultiSelectFlags();
        OnPropertyChanged(nameof(IsMultiSelecting));
        OnPropertyChanged(nameof(MultiSelectedCount));
        return true;
    }

    public void ToggleMultiSelect(ClipRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var uuid = row.Item.Uuid;
        // A failed Remove means the uuid was absent, so it is added instead; one call toggles
        // membership.
        if (!_multiSelectedUuids.Remove(uuid))
        {
            _multiSelectedUuids.Add(uuid);
        }

        SelectByItem(row);
        // The anchor is moved to the toggled row even while multi-selecting, which SelectByItem
        // alone does not do when the set is non-empty.
        _multiAnchorIndex = SelectedIndex;
        SyncMultiSelectFlags();
        OnPropertyChanged(nameof(IsMultiSelecting));
        OnPropertyChanged(nameof(MultiSelectedCount));
    }

    public void RangeSelect(ClipRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var prevIdx = _selectedIndex;
        var idx = VisibleItems.IndexOf(row);
        if (idx < 0)
        {
            return;
        }

        // The anchor is chosen from the stored anchor if valid, otherwise the previous selection,
        // otherwise the clicked row itself. Example: anchor 2 and a click on row 5 select rows 2
        // to 5; a later click on row 0 selects rows 0 to 2.
        var anchor = _multiAnchorIndex >= 0 && _multiAnchorIndex < VisibleItems.Count
            ? _multiAnchorIndex
            : prevIdx >= 0 ? prevIdx : idx;
        if (_multiAnchorIndex < 0 || _multiAnchorIndex >= VisibleItems.Count)
        {
            _multiAnchorIndex = anchor;
        }

        var lo = Math.Min(anchor, idx);
        var hi = Math.Max(anchor, idx);
        // The set is replaced rather than extended, so a range can shrink back toward the anchor.
        _multiSelectedUuids.Clear();
        for (var i = lo; i <= hi; i++)
        {
            _multiSelectedUuids.Add(VisibleItems[i].Item.Uuid);
        }

        // The index comes from IndexOf and is in range, so the field is written directly and the
        // notifications are raised by hand below.
        _selectedIndex = idx;
        SyncSelectionFlags();
        OnPropertyChanged(nameof(SelectedIndex));
        OnPropertyChanged(nameof(SelectedItem));
        OnPropertyChanged(nameof(IsMultiSelecting));
        OnPropertyChanged(nameof(MultiSelectedCount));
    }

    /// <summary>删除当前选中项；多选时删除全部勾选项。</summary>
    public bool DeleteSelectedItems()
    {
        List<string> uuids;
        // A non-empty multi-selection takes priority over the single highlighted row.
        if (_multiSelectedUuids.Count > 0)
        {
            uuids = _multiSelectedUuids.ToList();
        }
        else
        {
            var row = SelectedItem;
            if (row is null)
            {
                return false;
            }

            uuids = new List<string> { row.Item.Uuid };
        }

        var prevIdx = SelectedIndex;
        var deleted = 0;
        // Each uuid is deleted on its own, and failures are just not counted; if none succeed, the
        // method returns before anything changes and the multi-selection is kept.
        foreach (var uuid in uuids)
        {
            if (_repo.TryDelete(uuid))
            {
                deleted++;
            }
        }

        if (deleted == 0)
        {
            return false;
        }

        // Cleared before Refresh so the rebuilt rows carry no multi-select flags.
        _multiSelectedUuids.Clear();
        _multiAnchorIndex = -1;
        _listStale = true;
        Refresh();
        if (VisibleItems.Count == 0)
        {
            SelectedIndex = -1;
        }
        else
        {
            // Keeps the cursor at the same position, clamped to the new length: with prevIdx 4 and
            // 3 rows left it lands on 2, and prevIdx -1 gives 0. This overrides whatever selection
            // the rebuild restored.
            SelectedIndex = Math.Min(Math.Max(0, prevIdx), VisibleItems.Count - 1);
        }

        // A single deletion gets its own message; otherwise the count is passed into the plural
        // message.
        StatusText = deleted == 1 ? Loc.T("Island.Deleted") : Loc.T("Island.DeletedMany", deleted);
        OnPropertyChanged(nameof(IsMultiSelecting));
        OnPropertyChanged(nameof(MultiSelectedCount));
        return true;
    }

    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(SectionPinnedLabel));
        OnPropertyChanged(nameof(SectionRecentLabel));
        OnPropertyChanged(nameof(SearchPlaceholderText));
        // The re-translated notice replaces whatever status was showing, so it appears in the new
        // language.
        if (HistoryNotPersisted)
        {
            StatusText = Loc.T("Island.HistoryNotPersisted");
        }
    }

    private void RebuildVisible()
    {
        // The query is trimmed, so a whitespace-only query counts as empty, which matches
        // HasQuery.
        var q = _searchText.Trim();
        var facet = _activeFilter;
        List<ClipRowViewModel> pinned;
        List<ClipRowViewModel> recent;
        List<ClipRowViewModel> search;
        List<ClipRowViewModel> flat;

        // An empty query shows pinned rows followed by recent rows, with no search results; a
        // query shows only search results and leaves both sections empty.
        if (string.IsNullOrEmpty(q))
        {
            pinned = _repo.ListPinned(facet).Select(i => new ClipRowViewModel(i, _blobs)).ToList();
            recent = _repo.ListRecent(facet).Select(i => new ClipRowViewModel(i, _blobs)).ToList();
            search = new List<ClipRowViewModel>();
            flat = pinned.Concat(recent).ToList();
        }
        else
        {
            pinned = new List<ClipRowViewModel>();
            recent = new List<ClipRowViewModel>();
            search = _repo.Search(q, facet).Select(i => new ClipRowViewModel(i, _blobs)).ToList();
            flat = search;
        }

        for (var i = 0; i < flat.Count; i++)
        {
            // QuickIndex is the 1-based position in the flat list and runs across sections, e.g. 2
            // pinned and 3 recent rows get 1 and 2, then 3 to 5.
            flat[i].QuickIndex = i + 1;
        }

        // Read before the collections are replaced, because SelectedItem indexes into
        // VisibleItems.
        var preserveUuid = SelectedItem?.Item.Uuid;

        Replace(VisibleItems, flat);
        Replace(PinnedItems, pinned);
        Replace(RecentItems, recent);
        Replace(SearchResults, search);

        OnPropertyChanged(nameof(HasQuery));
        OnPropertyChanged(nameof(ShowPinnedSection));
        OnPropertyChanged(nameof(ShowRecentHeader));
        OnPropertyChanged(nameof(PinnedCount));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(ShowFreeTierTip));
        OnPropertyChanged(nameof(FreeTierTip));

        // Selection is restored by uuid, since row objects are new; if that item is gone, the
        // first row is chosen, or -1 when the list is empty. The setter resyncs the row flags even
        // when the index is unchanged.
        if (preserveUuid is not null)
        {
            var idx = -1;
            for (var i = 0; i < VisibleItems.Count; i++)
            {
                if (VisibleItems[i].Item.Uuid == preserveUuid)
                {
                    idx = i;
                    break;
                }
            }

            SelectedIndex = idx >= 0 ? idx : (VisibleItems.Count > 0 ? 0 : -1);
        }
        else
        {
            SelectedIndex = VisibleItems.Count > 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// Clearing and re-adding raises one collection notification per row instead of swapping the
    /// collection instance that views are bound to.
    /// </summary>
    private static void Replace(ObservableCollection<ClipRowViewModel> target, List<ClipRowViewModel> source)
    {
        target.Clear();
        foreach (var row in source)
        {
            target.Add(row);
        }
    }

    /// <summary>
    /// Marks at most one row as selected, and none when the index is -1, then reapplies the
    /// multi-select flags.
    /// </summary>
    private void SyncSelectionFlags()
    {
        for (var i = 0; i < VisibleItems.Count; i++)
        {
            VisibleItems[i].IsSelected = i == _selectedIndex;
        }

        SyncMultiSelectFlags();
    }

    private void SyncMultiSelectFlags()
    {
        for (var i = 0; i < VisibleItems.Count; i++)
        {
            var row = VisibleItems[i];
            // The match is by uuid, so flags survive rebuilds that create new row objects.
            row.IsMultiSelected = _multiSelectedUuids.Contains(row.Item.Uuid);
        }
    }

    /// <summary>
    /// CallerMemberName supplies the property name when a setter calls this without an argument.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
