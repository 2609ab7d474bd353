/*
 * Runs a three-step first-run tutorial. ShowStep stores the current step in _step and swaps the
 * title, body, hotkey card and button text to match it. Next advances one step at a time until the
 * last step, where it finishes instead. Finishing and Skip both set Completed and a true
 * DialogResult before closing, so a skipped tutorial also counts as completed.
 */
using System.Windows;

namespace Copier.App.Windows;

/// <summary>
/// Minimal first-run tutorial: three short steps + explicit skip.
/// </summary>
public partial class OnboardingWindow : Window
{
    private int _step;

    public OnboardingWindow()
    {
        InitializeComponent();
        // Fills in the first step's content before the window is shown.
        ShowStep(0);
    }

    public bool Completed { get; private set; }

    private void Skip_OnClick(object sender, RoutedEventArgs e)
    {
        Completed = true;
        DialogResult = true;
        Close();
    }

    private void Next_OnClick(object sender, RoutedEventArgs e)
    {
        // Step 2 is the last one, so the sequence runs 0 → 1 → 2 → close.
        if (_step >= 2)
        {
            Completed = true;
            DialogResult = true;
            Close();
            return;
        }

        ShowStep(_step + 1);
    }

    private void ShowStep(int step)
    {
        _step = step;
        // The label is one-based, so step 0 reads "Step 1 of 3".
        StepLabel.Text = $"Step {step + 1} of 3";

        switch (step)
        {
            case 0:
                TitleText.Text = "Summon with a hotkey";
                BodyText.Text =
                    "Press Alt+V anywhere to open the glass island. Search history, pick a clip, paste. Esc or click outside to dismiss.";
                HotkeyCard.Visibility = Visibility.Visible;
                NextButton.Content = "Next";
                break;
            case 1:
                TitleText.Text = "Copy something";
                BodyText.Text =
                    "Copy any text with Ctrl+C. Copier quietly saves it to local history (password managers are excluded by default).";
                HotkeyCard.Visibility = Visibility.Collapsed;
                NextButton.Content = "Next";
                break;
            // Any step past 1 gets the final content and the "Done" button.
            default:
                TitleText.Text = "Paste from the island";
                BodyText.Text =
                    "Open the island (Alt+V), select a row with ↑↓, press Enter to paste — or Ctrl+Enter for plain text. Click a row to paste and close.";
                HotkeyCard.Visibility = Visibility.Collapsed;
                NextButton.Content = "Done";
                break;
        }
    }
}
