/*
 * Connects settings-window controls to a SettingsViewModel, which serves as the DataContext and
 * holds all the state; most handlers simply forward to it. Key presses are previewed, so a
 * shortcut being recorded is captured, or cancelled with Escape, before any focused control
 * handles the key. Activation and license text come through optional delegates. tryActivate
 * returns null on success or an error message otherwise, and licenseStatusProvider supplies the
 * tier text; fixed text is used when either delegate is absent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Copier.App;
using Copier.App.Services;
using Copier.App.ViewModels;
using Copier.Core;

namespace Copier.App.Windows;

/// <summary>
/// Settings window code-behind — small set of event handlers that don't fit
/// MVVM Commands (folder browse, shortcut recording).
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;
    private readonly Func<string, string>? _tryActivate;
    private readonly Func<string>? _licenseStatusProvider;

    public SettingsWindow(SettingsViewModel viewModel, Func<string, string>? tryActivate = null, Func<string>? licenseStatusProvider = null)
    {
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _tryActivate = tryActivate;
        _licenseStatusProvider = licenseStatusProvider;
        // The DataContext is set before InitializeComponent, so the XAML bindings already have the
        // view model when they are created.
        DataContext = _vm;
        InitializeComponent();
        // The license text is first filled on Loaded and is refreshed again after a successful
        // activation.
        Loaded += (_, _) => RefreshLicenseStatus();
    }

    // SettingsWindow holds the XAML; see the .xaml file for the layout.

    private void RecordSummon_OnClick(object sender, RoutedEventArgs e) => _vm.BeginRecordSummon();
    private void RecordFilterNext_OnClick(object sender, RoutedEventArgs e) => _vm.BeginRecordFilterNext();
    private void RecordFilterPrev_OnClick(object sender, RoutedEventArgs e) => _vm.BeginRecordFilterPrev();

    private void CreateDesktopShortcut_OnClick(object sender, RoutedEventArgs e)
    {
        // On both success and failure, the path from the out parameter is passed into the
        // localized message, using an empty string when it is null.
        if (DesktopShortcutService.EnsureDesktopShortcut(out var path))
            _vm.StatusMessage = Loc.T("General.DesktopOk", path ?? "");
        else
            _vm.StatusMessage = Loc.T("General.DesktopFail", path ?? "");
    }

    /// <summary>
    /// Escape cancels only while a recording is active; otherwise it falls through like any other
    /// key. The view model decides whether a key completes a recording, and only then is the key
    /// marked handled.
    /// </summary>
    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Cancel without recording
        if (e.Key == Key.Escape && _vm.IsRecordingAny)
        {
            _vm.CancelRecording();
            e.Handled = true;
            return;
        }

        if (_vm.TryCompleteRecording(e))
            e.Handled = true;
    }

    private void CancelRecord_OnClick(object sender, RoutedEventArgs e) => _vm.CancelRecording();
    private void ResetHotkeys_OnClick(object sender, RoutedEventArgs e) => _vm.ResetHotkeysToDefaults();
    private void ClearHistory_OnClick(object sender, RoutedEventArgs e) => _vm.ClearHistory();
    private void BrowseDataDirectory_OnClick(object sender, RoutedEventArgs e) => _vm.BrowseDataDirectory();
    private void ApplyDataDirectory_OnClick(object sender, RoutedEventArgs e) => _vm.ApplyDataDirectory();
    private void ResetDataDirectory_OnClick(object sender, RoutedEventArgs e) => _vm.ResetDataDirectoryToDefault();

    private void AddExclusion_OnClick(object sender, RoutedEventArgs e) => _vm.AddExclusion();

    private void RemoveExclusion_OnClick(object sender, RoutedEventArgs e)
    {
        // Each remove button carries its exclusion entry in Tag; a click from an element without a
        // string Tag does nothing.
        if (sender is FrameworkElement fe && fe.Tag is string entry)
            _vm.RemoveExclusion(entry);
    }

    private void ResetExclusions_OnClick(object sender, RoutedEventArgs e) => _vm.ResetExclusionsToDefaults();

    private void NewExclusion_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Pressing Enter in the new-exclusion box adds the entry, the same as the add button.
        if (e.Key == Key.Enter)
        {
            _vm.AddExclusion();
            e.Handled = true;
        }
    }

    private void Activate_OnClick(object sender, RoutedEventArgs e)
    {
        if (_tryActivate == null)
        {
            _vm.StatusMessage = "Activation is not available yet.";
            return;
        }

        // The code is trimmed, and a null Text becomes an empty string before it is passed to the
        // delegate.
        var code = ActivationCodeBox.Text?.Trim() ?? string.Empty;
        var error = _tryActivate(code);
        // Null means the activation succeeded: the box is cleared and the tier text refreshed. Any
        // other string is shown as the status message.
        if (error == null)
        {
            _vm.StatusMessage = "Lifetime unlocked. History limit updated.";
            ActivationCodeBox.Text = string.Empty;
            RefreshLicenseStatus();
            return;
        }

        _vm.StatusMessage = error;
    }

    private void RefreshLicenseStatus()
    {
        // Returns early when the named text element is null.
        if (LicenseStatusText == null) return;
        // With no provider, or when the provider returns null, the free-tier text is shown.
        LicenseStatusText.Text = _licenseStatusProvider?.Invoke() ?? "Tier: Free (10 items)";
    }
}
