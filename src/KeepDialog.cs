/*
 * Shows the question asked after a successful build: keep or delete the build files, and
 * optionally open the game's settings. Ask makes the window modal under an owner, or topmost on
 * its own without one. When keepAfter is positive, a one-second countdown closes the window as a
 * keep unless the user starts answering. After ShowDialog returns, the window's flags become the
 * KeepAnswer.
 */
using System.Windows;
using System.Windows.Threading;

namespace RecompCook;

/// <summary>
/// The question asked when a build has succeeded: whether to delete the build's tools and
/// work files. The caller deletes them with <see cref="Cleanup"/>.
/// </summary>
public readonly record struct KeepAnswer(bool Delete, bool OpenSettings);

public partial class KeepDialog: Window
{
    /// <summary>
    /// Only the Delete button sets this, so closing the window any other way, including by the
    /// countdown, means keep.
    /// </summary>
    bool delete;

    KeepDialog(string game, double bytes, bool hasSettings)
    {
        InitializeComponent();
        TitleText.Text = game + " is ready. Keep the build files?";
        // A size of zero or less falls back to the general wording instead of a measured figure.
        SizeText.Text = "The tools and work files from this build take up " + (
            bytes > 0 ? "about " + Cleanup.Text(bytes) : "several GB") + ".";
        SettingsBox.Visibility = hasSettings ? Visibility.Visible : Visibility.Collapsed;
        // Once the user starts answering, the countdown must stop.
        SettingsBox.Checked += (_, _) => Answering?.Invoke();
    }

    event Action? Answering;

    void Keep_Click(object sender, RoutedEventArgs e) => Close();
    void Delete_Click(object sender, RoutedEventArgs e) { delete = true; Close(); }

    /// <summary>
    /// Modal inside the launcher's window when there is one, and a topmost one-off
    /// window over whatever else is on the screen otherwise.
    /// </summary>
    public static KeepAnswer Ask(string game, double bytes, Window? owner = null,
        int keepAfter = 0, bool hasSettings = false)
    {
        var d = new KeepDialog(game, bytes, hasSettings);
        if (owner is not null)
        {
            d.Owner = owner;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            d.Topmost = true;
            // With no owner to raise it, the window activates itself once it is loaded.
            d.Loaded += (_, _) => d.Activate();
        }
        if (keepAfter > 0)
        {
            // Without an answer the files stay: a machine that is left alone must not lose
            // 20 GB because nobody was watching.
            int left = keepAfter;
            void Show() => d.KeepButton.Content = $"Keep them ({left})";
            Show();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // With keepAfter 60 the button reads 60, then counts down by one per tick to 1, and
            // the sixtieth tick closes the window.
            timer.Tick += (_, _) => { if (--left <= 0) d.Close(); else Show(); };
            // Stops the ticks once the window is gone, whichever way it was closed.
            d.Closed += (_, _) => timer.Stop();
            d.Answering += () => { timer.Stop(); d.KeepButton.Content = "Keep them"; };
            timer.Start();
        }
        d.ShowDialog();
        // OpenSettings is true only when the box was both checked and shown.
        return new KeepAnswer(d.delete, d.SettingsBox.IsChecked == true && hasSettings);
    }
}
