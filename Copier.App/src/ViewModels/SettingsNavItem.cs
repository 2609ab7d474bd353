/*
 * Pairs a fixed id with a title that Loc.T looks up on each read, using "Nav." followed by the id
 * as the key.
 */
using System.ComponentModel;
using Copier.App.Services;

namespace Copier.App.ViewModels;

public sealed class SettingsNavItem : INotifyPropertyChanged
{
    public SettingsNavItem(string id)
    {
        Id = id;
    }

    public string Id { get; }

    public string Title => Loc.T("Nav." + Id);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raising the change event for Title is what makes bound views read it again.
    /// </summary>
    public void RefreshTitle()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
    }
}
