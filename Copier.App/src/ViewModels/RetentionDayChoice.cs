/*
 * Holds an optional day count for binding. Label is looked up through Loc.T on every read, so
 * RefreshLabel only tells bound views to read it again.
 */
using System.ComponentModel;
using Copier.App.Services;

namespace Copier.App.ViewModels;

public sealed class RetentionDayChoice : INotifyPropertyChanged
{
    public RetentionDayChoice(int? days)
    {
        Days = days;
    }

    public int? Days { get; }

    /// <summary>
    /// Null or any count other than 7, 30 or 90 shows the forever text.
    /// </summary>
    public string Label => Days switch
    {
        7 => Loc.T("History.Days7"),
        30 => Loc.T("History.Days30"),
        90 => Loc.T("History.Days90"),
        _ => Loc.T("History.DaysForever"),
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    public void RefreshLabel()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }
}
