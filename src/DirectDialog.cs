/*
 * Asks the user to agree before a recipe's first build. It lists any tools still to download with
 * their source and size, or says they are already present, and then shows a trust warning. Ask
 * records the recipe's fingerprint in the store state only when Go is clicked, and Agreed compares
 * against it so an unchanged recipe with all its tools isn't asked about again.
 */
using System.Windows;
using System.Windows.Controls;

namespace RecompCook
{
    public partial class DirectDialog : Window
    {
        /// <summary>
        /// Set only by the Go button. Cancel or closing the window leaves it false.
        /// </summary>
        bool agreed;

        DirectDialog(Recipe r)
        {
            InitializeComponent();
            // The tools missing on disk decide the intro text, the grid rows and the button label.
            var needed = Toolbox.For(r).Where(t => !Toolbox.Has(t)).ToList();
            if (needed.Count > 0)
            {
                IntroText.Text = $"To build {r.Name}, Recomp Cook downloads these tools " +
                    $"({Cleanup.Text(needed.Sum(t => t.Bytes))}) from the projects that make them, and checks that each one is the right file:";
                foreach (var t in needed)
                {
                    // Each tool gets a new row, with name, source and size in the three columns
                    // defined in the XAML.
                    var row = ToolsGrid.RowDefinitions.Count;
                    ToolsGrid.RowDefinitions.Add(new RowDefinition());
                    Cell(0, t.Name + " " + t.Version, row: row);
                    Cell(1, t.From, soft: true, row: row);
                    Cell(2, Cleanup.Text(t.Bytes), row: row);
                }
                PlaceText.Text = "Nothing is installed: they're unpacked into " + Toolbox.Home + ". " +
                    "The build needs about 5 GB there, and you can delete it all afterwards.";
            }
            else
            {
                IntroText.Text = "The build tools are already there. Recomp Cook will use them to build " + r.Name + ".";
                ToolsBox.Visibility = Visibility.Collapsed;
                PlaceText.Text = "The work files go into " + Toolbox.Home + ". You can delete them afterwards.";
            }
            TrustText.Text = "A recipe runs on this PC like any program you start: it can do anything you can. " +
                "Only go on if you trust where this recipe came from." +
                (r.HasRepo ? "\nIt builds the code from " + r.Source.Repo : "");
            GoButton.Content = needed.Count > 0 ? "Download and build" : "Build";
        }

        void Go_Click(object sender, RoutedEventArgs e)
        {
            agreed = true;
            Close();
        }

        /// <summary>Already agreed to this recipe once, and nothing changed since (no prompt).</summary>
        public static bool Agreed(Recipe r, RecipeStore store) =>
            store.State.For(r.Id).DirectAllowed == DirectBuild.Fingerprint(r)
            && Toolbox.For(r).All(Toolbox.Has);   // a tool gone since (storage cleanup) is asked about again

        /// <summary>
        /// Always shows the dialog. It doesn't check Agreed itself, and the state is saved right
        /// after the user agrees.
        /// </summary>
        public static bool Ask(Recipe r, RecipeStore store, Window? owner = null)
        {
            var dialog = new DirectDialog(r);
            if (owner != null)
            { dialog.Owner = owner; dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            else
            { // From Explorer, no parent: make sure it asks before anything happens.
                // Topmost together with Activate on Loaded brings the dialog to the front even
                // though it has no parent window.
                dialog.Topmost = true;
                dialog.Loaded += (_, _) => dialog.Activate();
            }
            dialog.ShowDialog();
            if (!dialog.agreed) return false;
            store.State.For(r.Id).DirectAllowed = DirectBuild.Fingerprint(r);
            store.SaveState();
            return true;
        }

        void Cell(int column, string text, bool soft = false, int row = 0)
        {
            // Every column except the first gets a 16-pixel left gap.
            var t = new TextBlock
            {
                Text = text,
                Margin = new Thickness(column == 0 ? 0 : 16, 2, 0, 2),
            };
            // The soft cells, used for the tool source, are drawn in a lighter gray.
            if (soft) t.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));
            Grid.SetRow(t, row);
            Grid.SetColumn(t, column);
            ToolsGrid.Children.Add(t);
        }
    }
}
