/*
 * Shows a modal window asking for an optional input file and returns the chosen path, or null when
 * the user skips. Ask builds the window, keeps it on top, activates it once loaded, blocks on
 * ShowDialog, then returns the chosen field, which only Go_Click sets. Go stays enabled only while
 * the trimmed text names an existing file, rechecked on every text change, including when Browse
 * fills the box.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace RecompCook
{
    public partial class ExtraInputDialog : Window
    {
        readonly InputSpec spec;
        /// <summary>
        /// Null unless Go is clicked, so Skip (IsCancel) or closing the window counts as skipping.
        /// </summary>
        string chosen;

        private ExtraInputDialog(Recipe r, InputSpec spec, SettingSpec setting, 
                                 string path, string problem)
        {
            InitializeComponent();
            this.spec = spec;
            TitleText.Text = setting.Label + "?";
            // Uses the input's own description, falling back to the setting's when that is blank
            // or whitespace.
            IntroText.Text = r.Name + " can be built with this. "
                             + (string.IsNullOrWhiteSpace(spec.Description) 
                                ? setting.Description : spec.Description);
            InputLabel.Text = spec.Label;
            PathBox.Text = path ?? "";
            if (!string.IsNullOrWhiteSpace(problem)) {
                ProblemText.Text = problem;
                ProblemBox.Visibility = Visibility.Visible;
            }
            SkipText.Text = "Skip builds without it. You'll be asked again when "
                            + "the recipe gets an update.";
            GoButton.Content = "Build with it";
            // Sets the starting button state for the prefilled path.
            UpdateButton();
        }

        /// <summary>
        /// Trims the same way Go_Click does before storing the path; blank text or a directory path
        /// leaves Go disabled.
        /// </summary>
        void UpdateButton() =>
            GoButton.IsEnabled = File.Exists(PathBox.Text.Trim());

        void PathBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
            UpdateButton();

        void Browse_Click(object sender, RoutedEventArgs e) {
            // With FileTypes {"*.a", "*.b"} and Label "X", the filter becomes "X
            // (*.a;*.b)|*.a;*.b|All files (*.*)|*.*".
            var types = string.Join(";", spec.FileTypes);
            var dlg = new OpenFileDialog {
                Title = spec.Label,
                Filter = $"{spec.Label} ({types})|{types}|All files (*.*)|*.*",
            };
            // Starts the picker in the current path's folder only when that folder exists; a bare
            // file name or an empty box gives no folder.
            var dir = Path.GetDirectoryName(PathBox.Text.Trim());
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                dlg.InitialDirectory = dir;
            if (dlg.ShowDialog(this) == true)
                PathBox.Text = dlg.FileName;
        }

        void Go_Click(object sender, RoutedEventArgs e) {
            chosen = PathBox.Text.Trim();
            Close();
        }

        /// <summary>Returns the user's chosen path, or null to skip.</summary>
        public static string Ask(Recipe r, InputSpec spec, SettingSpec setting,
                                 string path, string problem) {
            var w = new ExtraInputDialog(r, spec, setting, path, problem) { 
                Topmost = true,
            };
            // Activating on load makes the topmost window take focus as well.
            w.Loaded += (_, _) => w.Activate();
            w.ShowDialog();
            return w.chosen;
        }

        /// <summary>The bool setting this input belongs to, when the input's
        /// condition is exactly one setting that must be "true"; otherwise
        /// null.</summary>
        public static SettingSpec SwitchFor(Recipe r, InputSpec spec) =>
            spec.When is { Count: 1 } w
            && w.Values.Single().Equals("true", StringComparison.OrdinalIgnoreCase)
                ? r.AllSettings().FirstOrDefault(
                    s => s.Key == w.Keys.Single() && s.Type == "bool")
                : null;
    }
}
