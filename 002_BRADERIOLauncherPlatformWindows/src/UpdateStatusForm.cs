/*
 * Shows a modeless install window that begins with a marquee bar, because no percentage is known
 * yet. The first SetProgress call switches it to a determinate bar, and from then on the label
 * shows the title and percentage.
 */
namespace BRADERIO.Launcher.Platform.Windows;

internal sealed class UpdateStatusForm : Form
{
    private readonly Label _label;
    private readonly ProgressBar _progress;

    public UpdateStatusForm(string title, string version)
    {
        Text = title;
        Width = 520;
        Height = 175;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Without a control box there is no close button, so the window cannot be dismissed
        // mid-install.
        ControlBox = false;
        ShowInTaskbar = true;
        _label = new Label
        {
            AutoSize = false,
            Left = 20,
            Top = 20,
            Width = 460,
            Height = 48,
            Text = $"{title} {version}.{Environment.NewLine}Please wait while the latest files are downloaded and installed."
        };
        _progress = new ProgressBar
        {
            Left = 20,
            Top = 88,
            Width = 460,
            Height = 22,
            Minimum = 0,
            Maximum = 100,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25
        };
        Controls.Add(_label);
        Controls.Add(_progress);
    }

    public void SetProgress(int percent)
    {
        if (InvokeRequired)
        {
            // Calls from another thread are re-posted to the UI thread without waiting.
            BeginInvoke(() => SetProgress(percent));
            return;
        }

        if (_progress.Style != ProgressBarStyle.Continuous)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.MarqueeAnimationSpeed = 0;
        }

        // Out-of-range values are clamped, for example 130 becomes 100 and -5 becomes 0. The label
        // then replaces the version text with something like "Updating X... 42%".
        _progress.Value = Math.Clamp(percent, 0, 100);
        _label.Text = $"{Text}... {_progress.Value}%";
        Refresh();
    }
}
