/*
 * Keeps the selected recipe, the user's input and output paths and the recipe settings in fields,
 * checks them, and runs builds. RefreshRecipes fills the combo box; choosing a recipe calls
 * LoadRecipe, which restores saved paths from store.State, loads stored settings, builds the
 * extra-file rows and setting controls, then starts RevalidateInputs and an update check.
 * RevalidateInputs scans the input on a worker task and fills matches, matchError and locked,
 * after which ApplyLocks and UpdateChecks redraw the check list and decide whether Run is enabled.
 * Run_Click turns that state into a BuildRunner request, passes log lines through a queue that a
 * timer drains, writes a report and records the build. Code that writes to controls sets loading
 * first, so their change handlers neither save state nor start validation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RecompCook
{
    /// <summary>The main window: pick a recipe, choose the game files, click Run.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once by AppPaths.Init and handed to the store, the settings file, the report
        /// writer and the build runner.
        /// </summary>
        readonly AppPaths paths;
        readonly RecipeStore store;

        /// <summary>
        /// Read by every handler; async methods copy it to a local first and compare it with
        /// ReferenceEquals after an await, so a result that arrives for an older selection is
        /// dropped.
        /// </summary>
        Recipe recipe;                          // selected recipe
        /// <summary>
        /// Run_Click returns while this is null and UpdateChecks keeps Run disabled; a recipe that
        /// needs no input gets an empty list, which counts as matched.
        /// </summary>
        List<MatchedInput> matches;             // result of matching the chosen input (null = stale)
        /// <summary>
        /// True from the start of a background scan until it ends; UpdateChecks then shows
        /// matchProgress and keeps Run disabled.
        /// </summary>
        bool matching;
        string matchProgress;                   // what the checker is looking at right now
        string matchError;                      // why the input doesn't match, when it doesn't
        /// <summary>
        /// Each RevalidateInputs call and each LoadRecipe cancels the previous source, so only the
        /// newest scan may write matches, matchError or locked.
        /// </summary>
        CancellationTokenSource matchCts;
        /// <summary>
        /// A new source per run; Cancel_Click and Window_Closing cancel it.
        /// </summary>
        CancellationTokenSource runCts;
        bool running;
        /// <summary>
        /// Set while code writes to combo boxes, check boxes or text boxes; their handlers return
        /// early, so programmatic changes are neither saved as user choices nor start a scan.
        /// </summary>
        bool loading;                           // guards events while we rebuild the form

        /// <summary>
        /// Blocks a second Update_Click while one is downloading or installing.
        /// </summary>
        bool updating;                          // an update is downloading or installing
        UpdateInfo update;                      // shown by the update bar: the version newer than this recipe
        /// <summary>
        /// Save bug report is enabled only when this is non-null; it stays null if writing the
        /// report threw.
        /// </summary>
        string lastReportDir;                   // set after a build

        /// <summary>The settings controls, per setting key.</summary>
        readonly Dictionary<string, Control> settingControls = new();
        /// <summary>
        /// Per setting key, the hint under its control; ApplyLocks rewrites it to note a locked
        /// value.
        /// </summary>
        readonly Dictionary<string, TextBlock> settingHints = new();
        /// <summary>
        /// Replaced by SettingsFile.Load in LoadRecipe and written by OnSettingChanged; Effective
        /// merges it with the recipe defaults and locked.
        /// </summary>
        Dictionary<string, string> stored = new(); // values the user picked for this recipe, saved per recipe
        /// <summary>Settings fixed by the recipe author because of what was found in the user's game (key → value).</summary>
        readonly Dictionary<string, string> locked = new();
        /// <summary>Extra-file boxes currently shown on screen, by spec.</summary>
        readonly Dictionary<InputSpec, (FrameworkElement row, TextBox box)> extraInputs = new();
        /// <summary>
        /// Names the bug-report zip; it keeps the id of the recipe that produced the last report,
        /// even after the selection changes.
        /// </summary>
        string lastReportRecipe;

        // watching for changes in the log without flooding the UI
        readonly ConcurrentQueue<string> logQueue = new();
        /// <summary>
        /// Drains logQueue into LogBox every 150 ms at Background priority; it is built with this
        /// window's Dispatcher, so each tick touches the text box on the UI thread.
        /// </summary>
        readonly DispatcherTimer logTimer;

        /// <summary>
        /// Typing restarts this 700 ms timer, so a burst of keystrokes triggers one scan after the
        /// user pauses; the tick stops the timer so it fires only once.
        /// </summary>
        readonly DispatcherTimer inputDebounce;

        /// <summary>Newest version over the network checked per recipe id (null = couldn't reach the server, or up to date).
        /// Persists while the user moves between recipes, so each recipe costs at most one request per session.</summary>
        readonly Dictionary<string, UpdateInfo> updateChecks = new();

        /// <summary>
        /// Shared by the status line and the check rows.
        /// </summary>
        static readonly Brush Green = Brush("#16A34A");
        static readonly Brush Red = Brush("#DC2626");
        static readonly Brush Amber = Brush("#D97706");
        static readonly Brush Gray = Brush("#6B7280");
        static readonly Brush Ink = Brush("#111827");

        /// <summary>
        /// finishedUpdate is a folder passed in when the program starts after replacing itself; its
        /// recipe is imported once the window has loaded.
        /// </summary>
        public MainWindow(string finishedUpdate = null)
        {
            InitializeComponent();
            paths = AppPaths.Init(false);
            RunnerFiles.Extract(paths);
            store = new RecipeStore(paths);

            // recipe files dropped next to the program are added to the library
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
            // ImportBesideApp returns recipe ids; the first one becomes the selection, so a recipe
            // placed beside the program opens straight away. An unknown program folder imports
            // nothing.
            var dropped = string.IsNullOrEmpty(exeDir) ? new List<string>() : store.ImportBesideApp(exeDir);
            if (dropped.Count > 0) store.State.LastRecipe = dropped[0];

            VersionText.Text = "v" + AppInfo.Version;

            // The build thread only enqueues; this timer batches the lines so the UI is not
            // redrawn once per line.
            logTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background,
                (_, _) => FlushLog(), Dispatcher);

            inputDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // Stops first so the timer fires once, then scans with whatever the boxes hold now.
            inputDebounce.Tick += (_, _) => { inputDebounce.Stop(); RevalidateInputs(); };

            // Recipes that failed to load are reported through the log queue and appear at the
            // first timer tick.
            foreach (var e in store.LoadErrors) AppendLog("WARNING: " + e);

            // Selects the recipe used last time, or the first one if it is gone.
            RefreshRecipes(store.State.LastRecipe);

            // Runs after the window is shown, so status and log updates from the update hand-over
            // land in a visible window; both branches end by redrawing the checks.
            Loaded += (_, _) =>
            {
                if (finishedUpdate != null) FinishUpdate(finishedUpdate);
                else Updater.CleanUp();
                UpdateChecks();
            };
        }

        /// <summary>
        /// BrushConverter parses hex strings such as "#16A34A" into brushes for the static colours
        /// below.
        /// </summary>
        static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);

        // ---------------------------------------------------------------------------------
        // Recipe list
        // ---------------------------------------------------------------------------------

        void RefreshRecipes(string selectId)
        {
            // Setting ItemsSource to null and back makes the combo re-read the store's list;
            // loading suppresses the SelectionChanged this raises, so the recipe is loaded once,
            // below.
            loading = true;
            RecipeCombo.ItemsSource = null;
            RecipeCombo.ItemsSource = store.Recipes;
            loading = false;

            RecipeEmptyHint.Visibility = store.Recipes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Falls back to the first recipe when selectId is null (after Remove) or unknown.
            // Setting SelectedItem with loading cleared raises SelectionChanged, which loads the
            // recipe; an empty list goes straight to LoadRecipe(null) to clear the form.
            var pick = store.Recipes.FirstOrDefault(r => r.Id == selectId) ?? store.Recipes.FirstOrDefault();
            if (pick != null) RecipeCombo.SelectedItem = pick;
            else LoadRecipe(null);
        }

        private void RecipeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the selection changes raised while RefreshRecipes swaps the item source.
            if (loading) return;
            LoadRecipe(RecipeCombo.SelectedItem as Recipe);
        }

        /// <summary>
        /// Order matters: the running scan is cancelled and its results and locks cleared before
        /// anything else, so a late result from the previous recipe cannot fill this form.
        /// </summary>
        void LoadRecipe(Recipe r)
        {
            recipe = r;
            matchCts?.Cancel();
            matches = null;
            matchError = null;
            matching = false;
            locked.Clear();
            RemoveRecipeButton.IsEnabled = r != null;

            loading = true;
            // Written under loading so the TextChanged handlers neither save again nor start the
            // debounce; one scan starts at the end instead.
            InputBox.Text = r != null ? store.State.For(r.Id).Input ?? "" : "";
            OutputBox.Text = r != null ? store.State.For(r.Id).Output ?? "" : "";
            loading = false;

            // With no recipe the form is emptied and the checks redrawn, which shows "Choose or
            // add a recipe." and disables Run.
            if (r == null)
            {
                RecipeDescription.Text = RecipeNotes.Text = RecipeMeta.Text = "";
                SettingsPanel.Children.Clear();
                AdvancedPanel.Children.Clear();
                ExtraInputsPanel.Children.Clear();
                extraInputs.Clear();
                settingControls.Clear();
                NoSettingsHint.Visibility = Visibility.Visible;
                UpdateChecks();
                return;
            }

            // Saved at once, so the next start reopens this recipe.
            store.State.LastRecipe = r.Id;
            store.SaveState();

            RecipeDescription.Text = r.Description;
            RecipeNotes.Text = r.Notes ?? "";
            RecipeNotes.Visibility = string.IsNullOrWhiteSpace(r.Notes) ? Visibility.Collapsed : Visibility.Visible;

            // For example "Recipe version 3  ·  tested yes  ·  source owner/repo @ 0123456789";
            // each optional part is added only when present.
            var meta = new List<string> { "Recipe version " + r.Version };
            if (r.Tested != null) meta.Add("tested " + r.Tested);
            if (r.HasRepo) meta.Add("source " + r.Source.Repo + " @ " + Short(r.Source.Commit));
            if (r.IsLinked) meta.Add("dev folder: " + r.Dir);
            RecipeMeta.Text = string.Join("  ·  ", meta);

            // A recipe with no Inputs hides the input label, box and Browse button; UpdateChecks
            // then skips the input checks.
            var needsInput = NeedsInput(r);
            InputLabel.Text = r.PicksFile ? "Your game file" : "Your game files";
            InputLabel.Visibility = InputBox.Visibility = InputBrowseButton.Visibility = needsInput ? Visibility.Visible : Visibility.Collapsed;

            // Loaded before the rows are built, because BuildExtraInputs, BuildSettingsUI and
            // RevalidateInputs all read Effective().
            stored = SettingsFile.Load(paths, r.Id);

            // Extra-file rows must exist before RevalidateInputs, which sends their paths to the
            // matcher and fills empty boxes from its result.
            BuildExtraInputs(r);
            BuildSettingsUI();
            RevalidateInputs();
            // Started without waiting; it hides the update bar at once and shows it later if a
            // newer version turns up.
            _ = CheckForUpdateAsync(r);
        }

        /// <summary>Asks the server (once per recipe per run) whether a newer version exists, and shows the update bar.
        /// Quiet when offline: no message, no bar, no harm.</summary>
        async Task CheckForUpdateAsync(Recipe r)
        {
            // Hides the bar first so one left over from another recipe doesn't stay on screen.
            update = null;
            UpdateBar.Visibility = Visibility.Collapsed;
            // The cache also keeps null, so an offline or failed check is not retried for that
            // recipe in this session; Update_Click removes an entry after importing.
            if (!updateChecks.TryGetValue(r.Id, out var info))
            {
                try { info = await Updater.CheckAsync(r); }
                catch { info = null; } // offline: stay quiet
                updateChecks[r.Id] = info;
            }
            // Drops the answer if the user picked another recipe during the request, or if the
            // server's version is not newer than the one installed.
            if (info == null || !ReferenceEquals(recipe, r) || !Updater.IsNewer(info.Version, r.Version)) return;
            update = info;
            UpdateText.Text = $"Update available: version {info.Version} (you have {r.Version}).";
            // The bar may appear during a build; its button stays disabled until
            // SetRunning(false).
            UpdateButton.IsEnabled = !running;
            UpdateBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies recipe and update to locals because a refresh can change the selection while the
        /// confirmation box is open; everything after the box uses the copies.
        /// </summary>
        async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (recipe == null || update == null || running || updating) return;
            var r = recipe;                  // the auto-refresh can swap the selection while a dialog is open
            var u = update;
            var notes = Updater.ShortNotes(u.Notes);
            // Builds the question from the parts that exist: app version and app notes only when
            // the update carries a new program, and "What's new" only when the shortened notes are
            // not empty.
            var ask = $"Update {r.Name} to version {u.Version}" + (u.AppVersion != null ? $", and Recomp Cook to {u.AppVersion}?" : "?") + "\n\n"
                + (notes.Length > 0 ? $"What's new:\n{notes}\n\n" : "")
                + (u.AppNotes != null ? $"What's new in Recomp Cook:\n{u.AppNotes}\n\n" : "")
                + "The game folder and your saves stay as they are. Click Run afterwards to build the update.";
            if (MessageBox.Show(this, ask, "Recomp Cook", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;

            // Locks the form and Run so neither the recipe nor a build can start while files are
            // replaced.
            updating = true;
            TopPanel.IsEnabled = false;
            RunButton.IsEnabled = false;
            Progress.Value = 0;
            SetStatus($"Downloading {r.Name} {u.Version}…", Ink);
            string tempDir = null;

            try
            {
                // The Progress object is created on the UI thread, so its callback sets the 0–100
                // bar there.
                var progress = new Progress<double>(p => Progress.Value = p);
                tempDir = await Updater.DownloadAsync(u, progress);

                // A download without a recipe throws, so the catch below cleans up and reports it
                // like any other failure.
                var package = Updater.RecipeIn(tempDir) ?? throw new InvalidDataException("The download has no recipe in it.");
                var newApp = Updater.NewerAppIn(tempDir);
                // When the download holds a newer program, control passes to it and this process
                // shuts down; the return skips CleanUp because the new program still needs the
                // folder and imports the recipe itself through FinishUpdate.
                if (newApp != null)
                {
                    AppendLog($"Updating Recomp Cook and {r.Name} {u.Version}: restarting…");
                    Updater.ReplaceAndRestart(newApp, tempDir); // the new program takes the recipe into the library once it has started
                    Application.Current.Shutdown();
                    return; // the finally block leaves the working folder for it; cleanup happens after the new program has taken it
                }

                // Imported on a worker thread so the window stays responsive while the package is
                // unpacked.
                var imported = await Task.Run(() => store.Import(package));
                AppendLog("Updated recipe: " + imported.Name + " v" + imported.Version);
                Updater.CleanUp(tempDir);
                // Clears the cached check so the new version is compared afresh.
                updateChecks.Remove(imported.Id);
                updating = false;
                TopPanel.IsEnabled = true;
                // Selecting the imported recipe runs LoadRecipe, which checks for updates again
                // and revalidates.
                RefreshRecipes(imported.Id);
                SetStatus($"Updated to version {imported.Version}. Click Run to build it.", Green);
            }
            catch (Exception ex)
            {
                // On failure the temporary folder is removed, the form unlocked and the checks
                // redrawn, which re-enables Run when it was allowed before.
                if (tempDir != null) Updater.CleanUp(tempDir);
                updating = false;
                TopPanel.IsEnabled = true;
                UpdateChecks();
                // UnauthorizedAccessException gets its own message about the program's folder;
                // other errors show their own message text.
                SetStatus(ex is UnauthorizedAccessException
                    ? "The update didn't work: Recomp Cook can't replace itself in this folder. Move RecompCook.exe to a folder of your own (Documents, for example) and try again."
                    : "The update didn't work: " + ex.Message, Red);
                AppendLog("Update failed: " + ex);
            }
            finally { Progress.Value = 0; }
        }

        /// <summary>After Recomp Cook replaced itself: keep the recipe that was in the update.</summary>
        void FinishUpdate(string dir)
        {
            // Runs synchronously on the UI thread during Loaded; the finally removes dir whether
            // the import worked or not.
            try
            {
                var package = Updater.RecipeIn(dir) ?? throw new InvalidDataException("The download has no recipe in it.");
                var imported = store.Import(package);
                AppendLog($"Updated to Recomp Cook {AppInfo.Version} and {imported.Name} v{imported.Version}");
                RefreshRecipes(imported.Id);
                SetStatus($"Updated to version {imported.Version} (Recomp Cook {AppInfo.Version}). Click Run to build it.", Green);
            }
            catch (Exception ex)
            {
                SetStatus("The update didn't finish: " + ex.Message, Red);
                AppendLog("Update failed: " + ex);
            }
            finally { Updater.CleanUp(dir); }
        }

        /// <summary>
        /// A recipe with no Inputs needs no game files; null counts as not needing them.
        /// </summary>
        static bool NeedsInput(Recipe r) => r != null && r.Inputs.Count > 0;

        /// <summary>
        /// Shortens a commit id for display: a 40-character hash becomes its first 10 characters,
        /// shorter ones stay whole and null shows "?".
        /// </summary>
        static string Short(string sha) => sha == null ? "?" : (sha.Length > 10 ? sha[..10] : sha);

        // ---------------------------------------------------------------------------------
        // Buttons
        // ---------------------------------------------------------------------------------

        private async void AddRecipe_Click(object sender, RoutedEventArgs e)
        {
            // The filter matches files named recipe.json exactly, alongside the two extensions.
            var dlg = new OpenFileDialog
            {
                Title = "Choose a recipe",
                Filter = "Recipes (*.recipe, *.zip, recipe.json)|*.recipe;*.zip;recipe.json|All files (*.*)|*.*",
            };
            // ShowDialog returns a nullable bool; only true imports.
            if (dlg.ShowDialog(this) == true) await ImportRecipeAsync(dlg.FileName);
        }

        async Task ImportRecipeAsync(string path)
        {
            try
            {
                // Exceptions from the worker thread come back through the await and land in the
                // catch.
                var imported = await Task.Run(() => store.Import(path));
                AppendLog($"Added recipe: {imported.Name} v{imported.Version}");
                RefreshRecipes(imported.Id);
            }
            catch (Exception ex)
            {
                // An import failure is shown as a message box and leaves the list unchanged.
                MessageBox.Show(this, "That recipe couldn't be added:\n\n" + ex.Message, "Recomp Cook", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks first; the message says "unlink" for a linked dev folder and "remove" otherwise.
        /// </summary>
        private void RemoveRecipe_Click(object sender, RoutedEventArgs e)
        {
            if (recipe == null) return;
            var what = recipe.IsLinked ? "unlink the dev folder" : "remove it";
            var ask = $"Remove '{recipe.Name}' from the list?\n\nThis will {what}. Your game files and built output are not touched.";
            if (MessageBox.Show(this, ask, "Recomp Cook", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            store.Remove(recipe);
            // Passing null selects the first remaining recipe, or clears the form when none are
            // left.
            RefreshRecipes(null);
        }

        // ---------------------------------------------------------------------------------
        // Settings UI
        // ---------------------------------------------------------------------------------

        Dictionary<string, string> Effective() => recipe == null ? new() : SettingsFile.Effective(recipe, stored, locked);

        /// <summary>
        /// Rebuilds both panels and the control maps from scratch; values is indexed by every
        /// setting key, so Effective must return an entry for each setting the recipe lists.
        /// </summary>
        void BuildSettingsUI()
        {
            SettingsPanel.Children.Clear();
            AdvancedPanel.Children.Clear();
            settingControls.Clear();
            settingHints.Clear();
            if (recipe == null) return;

            var values = Effective();
            foreach (var s in recipe.AllSettings())
                (s.Advanced ? AdvancedPanel : SettingsPanel).Children.Add(BuildSettingRow(s, values[s.Key]));
            // Counts only the main panel, so a recipe whose settings are all advanced still shows
            // the no-settings hint.
            NoSettingsHint.Visibility = SettingsPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Two columns (170-pixel label, stretching control) and two rows; the hint sits under the
        /// control in the second row.
        /// </summary>
        FrameworkElement BuildSettingRow(SettingSpec s, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = s.Label,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 10, 0),
            };
            grid.Children.Add(label);

            Control control;
            // "choice" becomes a combo box, "bool" a check box, and every other type a text box.
            switch (s.Type)
            {
                case "choice":
                {
                    var cb = new ComboBox
                    {
                        ItemsSource = s.Options,
                        DisplayMemberPath = "Display",
                        MinWidth = 220,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Padding = new Thickness(6, 3, 6, 3),
                        SelectedItem = s.Options.FirstOrDefault(o => o.Value == value),
                    };
                    // Stores the option's Value, not its display text.
                    cb.SelectionChanged += (_, _) => { if (!loading && cb.SelectedItem is SettingOption o) OnSettingChanged(s.Key, o.Value); };
                    control = cb;
                    break;
                }
                case "bool":
                {
                    // Only the exact string "true" checks the box; any other value leaves it
                    // unchecked.
                    var cb = new CheckBox { IsChecked = value == "true", VerticalAlignment = VerticalAlignment.Center };
                    cb.Checked += (_, _) => { if (!loading) OnSettingChanged(s.Key, "true"); };
                    cb.Unchecked += (_, _) => { if (!loading) OnSettingChanged(s.Key, "false"); };
                    control = cb;
                    break;
                }
                default:
                {
                    var box = new TextBox { Text = value, MinWidth = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                    // Saves on every keystroke and trims the text, so a stored text value never
                    // has surrounding spaces.
                    box.TextChanged += (_, _) => { if (!loading) OnSettingChanged(s.Key, box.Text.Trim()); };
                    control = box;
                    break;
                }
            }
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);

            var hint = new TextBlock
            {
                Text = s.Description,
                Style = (Style)FindResource("Hint"),
                Margin = new Thickness(0, 3, 0, 0),
            };
            Grid.SetRow(hint, 1);
            Grid.SetColumn(hint, 1);
            grid.Children.Add(hint);

            // Keyed by setting key; ApplyLocks and UpdateChecks find controls and hints through
            // these maps.
            settingControls[s.Key] = control;
            settingHints[s.Key] = hint;
            return grid;
        }

        /// <summary>
        /// Saves the choice in stored and on disk; a failed save is ignored and the in-memory value
        /// is still used for this session.
        /// </summary>
        void OnSettingChanged(string key, string value)
        {
            if (recipe == null) return;
            stored[key] = value;
            try { SettingsFile.Save(paths, recipe, stored); } catch { }
            // A setting can decide which extra-file rows apply, so their visibility is
            // recalculated first.
            ShowExtraInputs(); // a conditional spare file may appear or go away
            // When a setting decides what's readable (the game region, say), re-check the game file too.
            if (recipe.Inputs.Any(i => i.When?.ContainsKey(key) == true)) RevalidateInputs();
            else UpdateChecks();
        }

        /// <summary>Show what the author fixed because of the user's game.</summary>
        void ApplyLocks()
        {
            // Writes effective values into the controls under loading, so locked values are shown
            // without being saved into stored; locked controls are disabled.
            if (recipe == null) return;
            var values = Effective();
            loading = true;
            foreach (var s in recipe.AllSettings())
            {
                if (!settingControls.TryGetValue(s.Key, out var c)) continue;
                bool isLocked = locked.ContainsKey(s.Key);
                var value = values[s.Key];
                switch (c)
                {
                    case ComboBox cb: cb.SelectedItem = s.Options.FirstOrDefault(o => o.Value == value); break;
                    case CheckBox ck: ck.IsChecked = value == "true"; break;
                    // Text is written only when it differs after trimming, so a box whose value
                    // already matches is left as the user typed it.
                    case TextBox tb: if (tb.Text.Trim() != value) tb.Text = value; break;
                }
                c.IsEnabled = !isLocked;
                // A locked setting gets a note added to its hint; an unlocked one gets its plain
                // description back.
                settingHints[s.Key].Text = isLocked ? s.Description + "  (Set automatically from your game file.)" : s.Description;
            }
            loading = false;
        }

        /// <summary>
        /// Builds one row per extra-file spec up front; ShowExtraInputs then hides the ones the
        /// current settings don't need.
        /// </summary>
        void BuildExtraInputs(Recipe r)
        {
            ExtraInputsPanel.Children.Clear();
            extraInputs.Clear();
            foreach (var spec in r.ExtraFiles)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock
                {
                    Text = spec.Label,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 10, 0),
                };

                var box = new TextBox { Margin = new Thickness(0, 3, 8, 3) };
                // Saves the path under the spec's id in the recipe state and restarts the
                // debounce, like the main input box.
                box.TextChanged += (_, _) =>
                {
                    if (loading || recipe == null) return;
                    store.State.For(recipe.Id).Files[spec.Id] = box.Text.Trim();
                    store.SaveState();
                    // The last matches belong to the old path; Run waits for the new scan.
                    matchCts?.Cancel();
                    matches = null;
                    UpdateChecks();
                    inputDebounce.Stop();
                    inputDebounce.Start();
                };
                box.ToolTip = string.IsNullOrWhiteSpace(spec.Description) ? null : spec.Description;
                // Fills the saved path under loading so the handler above doesn't save it again or
                // start a scan.
                loading = true;
                box.Text = store.State.For(r.Id).Files.TryGetValue(spec.Id, out var path) ? path : "";
                loading = false;

                var browse = new Button { Content = "Browse…", Margin = new Thickness(0, 3, 0, 3) };
                browse.Click += (_, _) =>
                {
                    // The dialog opens in this box's folder, or the main input's when this box is
                    // empty.
                    var picked = PickFile(spec, box.Text.Length > 0 ? box.Text : InputBox.Text);
                    if (picked == null) return;
                    box.Text = picked;
                    // Setting box.Text has just restarted the debounce through TextChanged;
                    // stopping it avoids a second scan 700 ms after this one.
                    inputDebounce.Stop();
                    RevalidateInputs();
                };

                Grid.SetColumn(box, 1);
                Grid.SetColumn(browse, 2);
                grid.Children.Add(label);
                grid.Children.Add(box);
                grid.Children.Add(browse);

                ExtraInputsPanel.Children.Add(grid);
                // Keyed by spec, so RevalidateInputs can find the box for each matched spec and
                // fill it.
                extraInputs[spec] = (grid, box);
            }
            // Applies visibility for the current effective settings.
            ShowExtraInputs();
        }

        /// <summary>Extra-file rows are there, but only the ones the current settings need are shown.</summary>
        void ShowExtraInputs()
        {
            // A hidden row keeps its text, and PickedFiles still passes it to the matcher.
            var values = Effective();
            foreach (var (spec, (row, _)) in extraInputs)
                row.Visibility = spec.AppliesTo(values) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>What the user picked: extra-file id → path (blank when none).</summary>
        Dictionary<string, string> PickedFiles() => extraInputs.ToDictionary(kv => kv.Key.Id, kv => kv.Value.box.Text.Trim());

        /// <summary>
        /// Saves the path for this recipe and restarts the debounce, so scanning waits until typing
        /// stops.
        /// </summary>
        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (loading || recipe == null) return;
            store.State.For(recipe.Id).Input = InputBox.Text.Trim();
            store.SaveState();
            // The last matches belong to the old path; Run waits for the new scan.
            matchCts?.Cancel();
            matches = null;
            UpdateChecks();
            inputDebounce.Stop();
            inputDebounce.Start();
        }

        /// <summary>The game's own settings program: its first folder, relative to the build.</summary>
        static string GameFolder(Recipe r)
        {
            // Takes the first folder of the settings program path: "Game/config.exe" or
            // "Game\config.exe" gives "Game", while a bare "config.exe" or a missing path gives
            // null.
            var top = r.SettingsProgram?.Replace('\\', '/').Split('/');
            return top is { Length: > 1 } ? top[0] : null;
        }

        /// <summary>
        /// An output change needs no scan of the game files, only a redraw of the checks.
        /// </summary>
        private void OutputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (loading || recipe == null) return;
            store.State.For(recipe.Id).Output = OutputBox.Text.Trim();
            store.SaveState();
            UpdateChecks();
        }

        /// <summary>
        /// Recipes that pick a file use the first input spec's file types; others ask for a folder.
        /// </summary>
        private void BrowseInput_Click(object sender, RoutedEventArgs e)
        {
            if (recipe == null) return;
            var picked = recipe.PicksFile ? PickFile(recipe.Inputs[0], InputBox.Text) : PickFolder("Choose the folder that contains your game files", InputBox.Text);
            if (picked == null) return;
            InputBox.Text = picked;
            inputDebounce.Stop();
            // Scans at once and stops the debounce that setting InputBox.Text just restarted.
            RevalidateInputs();
        }

        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickFolder("Choose where the finished game should go", OutputBox.Text);
            if (picked != null) OutputBox.Text = picked;
        }

        /// <summary>
        /// The filter comes from the spec's types: {"*.iso", "*.bin"} gives "Game file
        /// (*.iso;*.bin)|*.iso;*.bin|All files|*.*".
        /// </summary>
        string PickFile(InputSpec spec, string current)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose your game file: " + spec.Label,
                Filter = $"Game file ({string.Join(";", spec.FileTypes)})|{string.Join(";", spec.FileTypes)}|All files|*.*",
            };
            current = current.Trim();
            // Opens in current when it is a folder, otherwise in its parent; when neither exists
            // the dialog keeps its default folder.
            var dir = Directory.Exists(current) ? current : Path.GetDirectoryName(current);
            if (Directory.Exists(dir)) dlg.InitialDirectory = Path.GetFullPath(dir);
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog; the using statement disposes it after it closes.
        /// </summary>
        static string PickFolder(string title, string current)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
            };
            // Starts at the current path only when that folder exists.
            if (Directory.Exists(current.Trim())) dlg.SelectedPath = current.Trim();
            return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
        }

        // ---------------------------------------------------------------------------------
        // Validation
        // ---------------------------------------------------------------------------------

        /// <summary>Check that the chosen input matches the recipe (async so drag-and-drop of a whole game doesn't freeze).</summary>
        async void RevalidateInputs()
        {
            // The local cts is captured so every later check refers to this scan's own token, even
            // after a newer scan replaces matchCts.
            matchCts?.Cancel();
            var cts = matchCts = new CancellationTokenSource();
            matches = null;
            matchError = null;
            locked.Clear();
            var path = InputBox.Text.Trim();
            var r = recipe;

            // A recipe without inputs is matched at once with an empty list, so Run depends only
            // on the output and settings.
            if (r != null && !NeedsInput(r))
            {
                matching = false;
                matches = new List<MatchedInput>();
                ApplyLocks();
                UpdateChecks();
                return;
            }

            // Say what's wrong before scanning.
            var typed = r == null || path.Length == 0 ? null : InputMatcher.PathProblem(r, path);
            if (r == null || path.Length == 0 || typed != null)
            {
                matching = false;
                matchError = typed;
                ApplyLocks();
                UpdateChecks();
                return;
            }

            // Redraws immediately so the pending "Looking at your game files" row appears before
            // the scan starts.
            matching = true;
            matchProgress = "Looking at your game files…";
            UpdateChecks();

            try
            {
                // Reports from a cancelled scan are ignored so they can't overwrite the message of
                // the newer scan.
                var progress = new Progress<string>(m => { if (!cts.IsCancellationRequested) { matchProgress = m; UpdateChecks(); } });
                // The picked files and effective settings are read here on the UI thread, because
                // the worker task must not touch the controls.
                var picked = PickedFiles();
                var eff = Effective();
                var result = await Task.Run(() => InputMatcher.MatchAsync(r, path, picked, eff, progress, cts.Token));
                // A newer scan or a recipe change cancelled this one; the shared fields belong to
                // that newer work, so nothing is written.
                if (cts.IsCancellationRequested) return;
                matches = result;

                // Fill empty boxes from what was found, but never overwrite what was typed.
                foreach (var m in result.Where(m => m.FullPath != null && !ReferenceEquals(m.Spec, r.Inputs[0])))
                    if (extraInputs.TryGetValue(m.Spec, out var boxed) && boxed.box.Text.Trim().Length == 0)
                    {
                        loading = true;
                        boxed.box.Text = m.FullPath;
                        loading = false;
                        store.State.For(r.Id).Files[m.Spec.Id] = m.FullPath;
                        store.SaveState();
                    }

                // A variant's Set entries lock settings; when two matches set the same key, the
                // later one wins.
                foreach (var m in result)
                    foreach (var kv in m.Variant?.Set ?? new Dictionary<string, string>())
                        locked[kv.Key] = kv.Value;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // An error from a cancelled scan is dropped for the same reason; other errors
                // become the failing check.
                if (cts.IsCancellationRequested) return;
                matchError = "Couldn't read your game files: " + ex.Message;
            }

            // Clears the scanning flag, shows locks and redraws, on success and error alike.
            matching = false;
            ApplyLocks();
            UpdateChecks();
        }

        /// <summary>
        /// Adding one trailing backslash to both paths makes the prefix test follow folder
        /// boundaries: "D:\Games" becomes "D:\Games\", which is not a prefix of "D:\Games2\".
        /// </summary>
        static string OutputProblem(string input, string output, bool inputIsFile)
        {
            if (!Path.IsPathFullyQualified(output)) return "Use a full folder path for the output, like D:\\Games\\Built.";
            // An empty or relative input skips the overlap test; only the output must be fully
            // qualified.
            if (input.Length == 0 || !Path.IsPathFullyQualified(input)) return null;
            var inFull = Path.GetFullPath(input).TrimEnd('\\') + "\\";
            var outFull = Path.GetFullPath(output).TrimEnd('\\') + "\\";
            // For a game file, only the file lying inside the output folder is refused:
            // "D:\Out\game.iso\" starts with "D:\Out\".
            if (inputIsFile)
                return inFull.StartsWith(outFull, StringComparison.OrdinalIgnoreCase)
                    ? "Your game file is inside the output folder. Choose a different or new folder for the result."
                    : null;
            // For a folder, nesting either way is refused, and so are equal paths, since each then
            // starts with the other.
            return outFull.StartsWith(inFull, StringComparison.OrdinalIgnoreCase) || inFull.StartsWith(outFull, StringComparison.OrdinalIgnoreCase)
                ? "The output folder must be separate from the game files folder (not inside it, and not containing it)."
                : null;
        }

        /// <summary>Redraws the list of checks and decides whether Run can be clicked.</summary>
        void UpdateChecks()
        {
            // The Game settings button appears whenever the recipe names a settings program,
            // whether or not it has been built yet.
            GameSettingsButton.Visibility = string.IsNullOrWhiteSpace(recipe?.SettingsProgram) ? Visibility.Collapsed : Visibility.Visible;

            ChecksPanel.Children.Clear();
            bool canRun = true;

            if (recipe != null)
            {
                // Sums the sizes of the build tools not yet present; the row is informational and
                // never blocks Run.
                var missing = Toolbox.For(recipe).Where(t => !Toolbox.Has(t)).Sum(t => t.Bytes);
                if (missing > 0)
                    AddCheck(CheckKind.Ok, $"Build tools: {Cleanup.Text(missing)} will be downloaded first; you'll see the list before that.");
            }

            if (recipe == null) { AddCheck(CheckKind.Pending, "Choose or add a recipe."); canRun = false; }
            else
            {
                // Empty when no input is needed, so OutputProblem skips the overlap test.
                var inputPath = NeedsInput(recipe) ? InputBox.Text.Trim() : "";
                if (NeedsInput(recipe))
                {
                    // Exactly one state is shown, in this order: no path, an error, scanning, a
                    // result; a stale result with none of these keeps Run disabled.
                    if (inputPath.Length == 0)
                    {
                        AddCheck(CheckKind.Pending, recipe.PicksFile
                            ? "Choose your game file: " + recipe.Inputs[0].Label + "."
                            : "Choose the folder that contains your game files.");
                        canRun = false;
                    }
                    else if (matchError != null)
                    {
                        AddCheck(CheckKind.Fail, matchError);
                        canRun = false;
                    }
                    else if (matching)
                    {
                        AddCheck(CheckKind.Pending, matchProgress ?? "Checking your game files…");
                        canRun = false;
                    }
                    else if (matches != null)
                    {
                        // Skipped matches get no row but still count in the All test below.
                        foreach (var m in matches.Where(m => !m.Skipped))
                            AddCheck(m.Ok ? CheckKind.Ok : CheckKind.Fail, m.Message);
                        canRun &= matches.All(m => m.Ok);
                    }
                    else canRun = false;
                }

                var outputPath = OutputBox.Text.Trim();
                var outputProblem = outputPath.Length == 0 ? null : OutputProblem(inputPath, outputPath, recipe.PicksFile);
                if (outputPath.Length == 0)
                {
                    AddCheck(CheckKind.Pending, "Choose where the finished files should go.");
                    canRun = false;
                }
                else if (outputProblem != null)
                {
                    AddCheck(CheckKind.Fail, outputProblem);
                    canRun = false;
                }
                else
                {
                    var exists = false;
                    // Any entry besides the _recomp-report folder counts as existing files; a
                    // folder that can't be read counts as empty.
                    try { exists = Directory.Exists(outputPath) && Directory.EnumerateFileSystemEntries(outputPath).Any(p => !Path.GetFileName(p).Equals(ReportWriter.FolderName, StringComparison.OrdinalIgnoreCase)); }
                    catch { }
                    // A folder this recipe built before is recorded under UpToDate.Key, so its
                    // files don't trigger the overwrite warning.
                    var builtThere = store.State.For(recipe.Id).Builds.ContainsKey(UpToDate.Key(outputPath));
                    if (exists && !builtThere)
                        AddCheck(CheckKind.Warn, "The output folder already has files in it. Files with the same names will be replaced.");
                    else AddCheck(CheckKind.Ok, "Output folder: " + outputPath);
                }

                foreach (var s in recipe.AllSettings())
                {
                    // Each failing setting adds its own row and blocks Run.
                    var problem = s.Validate(Effective()[s.Key]);
                    if (problem != null) { AddCheck(CheckKind.Fail, $"Setting '{s.Label}' {problem}."); canRun = false; }
                }

                // After everything else, so the row sits at the bottom of the window.
                if (canRun && matches != null && outputProblem == null && outputPath.Length > 0)
                {
                    // Captured so the Details button shows the plan for this recipe even if the
                    // selection changes before it is clicked.
                    var r = recipe;
                    try
                    {
                        var plan = BuildPlan.Make(store, r, Effective(), matches, paths, Path.GetFullPath(outputPath));
                        AddCheck(plan.Built ? CheckKind.Ok : CheckKind.Info, plan.Headline, MakeButton("Details", (_, _) => MessageBox.Show(this, plan.Details(r), "What Run will do", MessageBoxButton.OK, MessageBoxImage.Information)));
                    }
                    catch (Exception ex) { AddCheck(CheckKind.Warn, "Couldn't tell what Run will do: " + ex.Message); }
                }
            }

            // A build in progress keeps Run disabled whatever the checks say.
            RunButton.IsEnabled = canRun && !running;
            // Once SetStatus has tagged the status line, these default texts no longer replace it.
            if (!running && canRun && StatusText.Tag == null) StatusText.Text = "Ready. Click Run.";
            if (!running && !canRun && StatusText.Tag == null) StatusText.Text = "Fill in the steps above, then click Run.";
        }

        enum CheckKind { Ok, Fail, Warn, Pending, Info }

        /// <summary>
        /// Pending and any other kind fall through to a grey ellipsis.
        /// </summary>
        void AddCheck(CheckKind kind, string text, params Button[] buttons)
        {
            var (symbol, color) = kind switch
            {
                CheckKind.Ok => ("✔", Green),
                CheckKind.Fail => ("✖", Red),
                CheckKind.Warn => ("⚠", Amber),
                CheckKind.Info => ("▶", Ink),
                _ => ("…", Gray),
            };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var mark = new TextBlock { Text = symbol, Foreground = color, Width = 22, FontWeight = FontWeights.Bold };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            // Buttons are docked right before the text is added, so the text, added last, fills
            // the space left over.
            foreach (var b in buttons)
            {
                DockPanel.SetDock(b, Dock.Right);
                b.Margin = new Thickness(6, 0, 0, 0);
                row.Children.Add(b);
            }
            // Only failures colour the text; warnings keep ink text beside an amber mark.
            row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = kind == CheckKind.Fail ? Red : Ink });
            ChecksPanel.Children.Add(row);
        }

        /// <summary>
        /// MinWidth 0 lets the small Details button size to its text.
        /// </summary>
        static Button MakeButton(string text, RoutedEventHandler onClick)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), MinWidth = 0 };
            b.Click += onClick;
            return b;
        }

        // ---------------------------------------------------------------------------------
        // Running a build
        // ---------------------------------------------------------------------------------

        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            // Copies recipe and matches to locals, because a refresh during the awaits below can
            // replace the fields.
            if (recipe == null || matches == null || running) return;
            var r = recipe;
            var inputs = matches;
            // GetFullPath here turns the paths checked in UpdateChecks into absolute ones for the
            // plan, runner and report.
            var input = NeedsInput(r) ? Path.GetFullPath(InputBox.Text.Trim()) : "";
            var output = Path.GetFullPath(OutputBox.Text.Trim());

            // Building into the game folder itself would nest a second copy of it inside.
            if (GameFolder(r) is { } gameFolder)
            {
                // Example: output "D:\Games\Game" with game folder "Game" gives parent "D:\Games".
                // Yes builds there, No keeps the chosen folder, Cancel stops; a drive root has no
                // parent and is not asked about.
                var parent = Path.GetDirectoryName(output.TrimEnd('\\'));
                if (parent != null && string.Equals(Path.GetFileName(output.TrimEnd('\\')), gameFolder, StringComparison.OrdinalIgnoreCase))
                {
                    var choice = MessageBox.Show(this,
                        $"This is the game folder itself. Recomp Cook makes a folder named \"{gameFolder}\" inside the folder you choose, " +
                        $"so this would build a second copy in:\n\n{Path.Combine(output, gameFolder)}\n\n" +
                        $"Build into the folder above instead? That updates the game in \"{output}\".\n\n{parent}",
                        "Recomp Cook", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (choice == MessageBoxResult.Cancel) return;
                    if (choice == MessageBoxResult.Yes)
                    {
                        // Setting the box fires OutputBox_TextChanged, which saves the new folder
                        // and redraws the checks.
                        OutputBox.Text = parent;
                        output = parent;
                    }
                }
            }

            // A folder that can't be created stops the run before anything else changes.
            try { Directory.CreateDirectory(output); }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't create the output folder:\n\n" + ex.Message, "Recomp Cook", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Captured once; the same dictionary goes to the plan, the runner and the report.
            var settings = Effective();
            // Recomputed because the output may have changed in the game-folder prompt above.
            var plan = BuildPlan.Make(store, r, settings, inputs, paths, output);
            if (plan.Built)
            {
                Progress.IsIndeterminate = false;
                Progress.Value = 100;
                SetStatus("Already built from this recipe, game file and settings: nothing to do. Your files are in " + output +
                          "\nTo build it again anyway, tick Clean build under the advanced settings.", Green);
                return;
            }

            // Asks on the way in, not at the end. The answer is kept.
            if (!DirectDialog.Agreed(r, store) && !DirectDialog.Ask(r, store, this)) return;

            // Forgotten before the run, so a failed or cancelled build never leaves this folder
            // recorded as built.
            UpToDate.Forget(store, r, output); // whatever was there gets replaced
            SetRunning(true);
            LogBox.Clear();
            // Drops lines queued before this run so they don't reappear in the cleared log.
            while (logQueue.TryDequeue(out _)) { }
            SetStatus("Starting…", Ink);
            Progress.Value = 0;
            Progress.IsIndeterminate = true;

            // A fresh source per run, so a cancel from an earlier run can't stop this one.
            runCts = new CancellationTokenSource();
            var runner = new BuildRunner();
            // Line only enqueues, which any thread may do; the other events go through
            // Dispatcher.InvokeAsync because they change controls.
            runner.Line += l => logQueue.Enqueue(l);
            runner.Phase += p => Dispatcher.InvokeAsync(() => SetStatus(p, Ink));
            runner.Setup += (done, text) => Dispatcher.InvokeAsync(() =>
            {
                Progress.IsIndeterminate = false;
                // done is a fraction, so 0.5 shows as 50 on the 0–100 bar.
                Progress.Value = done * 100; // setting the game up comes before step 1 of the build
                SetStatus(text, Ink);
            });
            runner.Step += (n, t, text) => Dispatcher.InvokeAsync(() =>
            {
                Progress.IsIndeterminate = false;
                // Shows the steps completed before this one: step 3 of 10 gives (3 − 1) × 100 / 10
                // = 20; Max guards against a total of 0 and Clamp keeps odd values on the bar.
                Progress.Value = Math.Clamp((n - 1) * 100.0 / Math.Max(t, 1), 0, 100);
                SetStatus($"Step {n} of {t}: {text}", Ink);
            });

            // Used for the report times and the build duration stored by UpToDate.Remember.
            var started = DateTime.Now;
            int code;
            try
            {
                // An exception from the runner becomes exit code -1 and an error line, so the
                // report and status below still run.
                code = await runner.RunAsync(new RunRequest(r, input, output, settings, inputs, paths.Runner), runCts.Token);
            }
            catch (Exception ex)
            {
                code = -1;
                logQueue.Enqueue("ERROR: " + ex.Message);
            }

            // Empties the queue into the log box before the report is written and the status
            // changes.
            FlushLog();
            try
            {
                // lastReportDir is replaced only when writing succeeds; on failure the previous
                // report stays selected for Save bug report.
                lastReportDir = ReportWriter.Write(new RunReport
                {
                    Recipe = r, InputPath = input, OutputDir = output, Settings = settings, Inputs = inputs,
                    Log = runner.Log, ExitCode = code, Cancelled = runner.Cancelled, Error = runner.LastError,
                    SourceCommit = runner.SourceCommit, Started = started, Finished = DateTime.Now,
                }, paths);
                lastReportRecipe = r.Id;
            }
            catch (Exception ex) { AppendLog("Couldn't write the report: " + ex.Message); }

            // Leaves Run disabled; the UpdateChecks call at the end decides whether it comes back.
            SetRunning(false);
            Progress.IsIndeterminate = false;
            // Cancellation is tested first, so a cancelled run is never reported as done.
            if (runner.Cancelled)
            {
                Progress.Value = 0;
                SetStatus("Cancelled.", Gray);
            }
            else if (code == 0)
            {
                Progress.Value = 100;
                SetStatus("Done! Your files are in " + output, Green);
                // Only a successful build is recorded, with the plan and its duration, so the next
                // plan for this folder can see it as built.
                UpToDate.Remember(store, r, output, plan, runner.Published, DateTime.Now - started);

                // Ask whether to keep the build files, showing what they take up.
                var bytes = await Cleanup.MeasureAsync(r);
                var gameProgram = UpToDate.SettingsProgram(r, output);
                // If the window is no longer loaded, the default answer neither deletes files nor
                // opens the settings program.
                var answer = IsLoaded ? KeepDialog.Ask(r.Name, bytes, this, 0, gameProgram != null) : default;
                if (answer.OpenSettings && gameProgram != null) GameSettings.Open(gameProgram);
                if (answer.Delete)
                {
                    // Locks the form during deletion; Cancel is disabled because deleting can't be
                    // stopped through runCts.
                    SetRunning(true);
                    CancelButton.IsEnabled = false;
                    SetStatus("Deleting the build files…", Ink);
                    var freedFolders = await Cleanup.FreeAsync(r);
                    // Updates the recorded build state after the files have been freed.
                    UpToDate.ForgetBuildFiles(store, r);
                    SetRunning(false);
                    SetStatus("Done! Your files are in " + output + "\n" +
                        (freedFolders ? "The build files were deleted." : "Some build files couldn't be deleted. Another program may still be using them."), Green);
                }
            }
            else
            {
                // Uses the runner's last error when there is one, otherwise the exit code.
                SetStatus((runner.LastError ?? $"The build failed (exit code {code}).") +
                          "\nClick 'Save bug report' and send the zip file to whoever made this recipe.", Red);
            }

            // Enabled after any run whose report was written, including failed and cancelled ones.
            SaveReportButton.IsEnabled = lastReportDir != null;
            // Re-enables Run when the checks still pass.
            UpdateChecks();
        }

        void SetStatus(string text, Brush color)
        {
            StatusText.Text = text;
            StatusText.Foreground = color;
            // Marks the line so UpdateChecks no longer swaps in its default texts.
            StatusText.Tag = "set"; // don't let the default text overwrite this
        }

        /// <summary>
        /// Always disables Run; UpdateChecks re-enables it after a build ends, so both must run for
        /// the button to come back.
        /// </summary>
        void SetRunning(bool value)
        {
            running = value;
            TopPanel.IsEnabled = !value;
            CancelButton.IsEnabled = value;
            UpdateButton.IsEnabled = !value;
            RunButton.IsEnabled = false;
            RunButton.Content = value ? "Running…" : "▶  Run";
        }

        /// <summary>
        /// Only requests cancellation; Run_Click reports "Cancelled." when the runner returns.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            runCts?.Cancel();
            CancelButton.IsEnabled = false;
            SetStatus("Stopping…", Gray);
        }

        private void GameSettings_Click(object sender, RoutedEventArgs e)
        {
            if (recipe == null) return;
            var output = OutputBox.Text.Trim();
            // Asks UpToDate for the built settings program in the output folder; null means it
            // isn't there yet.
            var program = output.Length > 0 ? UpToDate.SettingsProgram(recipe, output) : null;
            if (program != null) GameSettings.Open(program);
            else MessageBox.Show(this, "The game isn't in the output folder yet. Run the build first.", "Recomp Cook");
        }

        private void OpenOutput_Click(object sender, RoutedEventArgs e)
        {
            var path = OutputBox.Text.Trim();
            // The quotes keep a path with spaces as one argument to Explorer.
            if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
            else MessageBox.Show(this, "The output folder doesn't exist yet.", "Recomp Cook");
        }

        private void SaveReport_Click(object sender, RoutedEventArgs e)
        {
            if (lastReportDir == null) return;
            try
            {
                // Zips the last report to the Desktop, naming it after the recipe that produced
                // it, or "recipe" when that is unknown.
                var zip = ReportWriter.ZipToDesktop(lastReportDir, lastReportRecipe ?? "recipe");
                // "/select," opens Explorer with the new zip highlighted.
                Process.Start("explorer.exe", "/select,\"" + zip + "\"");
                MessageBox.Show(this, "Saved the bug report to your Desktop:\n\n" + Path.GetFileName(zip) +
                    "\n\nSend this file to whoever made the recipe.", "Recomp Cook", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't save the report:\n\n" + ex.Message, "Recomp Cook", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>Thread-safe: the build runs on another thread and pushes lines here.</summary>
        void AppendLog(string line) => logQueue.Enqueue(line);

        /// <summary>
        /// Appends all queued lines in one call, so a burst of output costs one text change.
        /// </summary>
        void FlushLog()
        {
            if (logQueue.IsEmpty) return;
            var sb = new StringBuilder();
            while (logQueue.TryDequeue(out var line)) sb.Append(line).Append('\n');
            LogBox.AppendText(sb.ToString());
            // Over 600,000 characters only the last 300,000 are kept; halving means trimming
            // happens rarely instead of on every flush.
            if (LogBox.Text.Length > 600_000) LogBox.Text = LogBox.Text[^300_000..];
            LogBox.ScrollToEnd();
        }

        // ---------------------------------------------------------------------------------
        // Drag and drop
        // ---------------------------------------------------------------------------------

        static string SinglePath(DragEventArgs e) =>
            e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length == 1 ? files[0] : null;

        /// <summary>
        /// Also handles DragEnter; only a single path that looks like a recipe is accepted, and
        /// never while a build runs.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            var path = SinglePath(e);
            var accept = !running && path != null && RecipeStore.LooksLikeRecipe(path);
            e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
            DropOverlay.Visibility = accept ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        private void Window_DragLeave(object sender, DragEventArgs e) => DropOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Tests the same conditions again, then imports just as Add recipe does.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            DropOverlay.Visibility = Visibility.Collapsed;
            var path = SinglePath(e);
            if (running || path == null || !RecipeStore.LooksLikeRecipe(path)) return;
            await ImportRecipeAsync(path);
        }

        /// <summary>Drop a folder or file onto either path box to use it as the input or output.</summary>
        bool CanDropPath(object box, string p) => p != null && (box == InputBox && recipe is { PicksFile: true } ? File.Exists(p) && !RecipeStore.LooksLikeRecipe(p) : Directory.Exists(p));

        /// <summary>
        /// Preview events reach the box before its own drag handling. A path the box can't use is
        /// left unhandled so the window can still take a recipe; a usable one is marked handled,
        /// which keeps the window handler from showing the overlay.
        /// </summary>
        private void PathBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            var path = SinglePath(e);
            if (!CanDropPath(sender, path)) return;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            DropOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Setting Text fires the box's TextChanged handler, which saves the path and starts the
        /// debounced scan or the redraw.
        /// </summary>
        private void PathBox_PreviewDrop(object sender, DragEventArgs e)
        {
            var path = SinglePath(e);
            if (!CanDropPath(sender, path)) return;
            ((TextBox)sender).Text = path;
            e.Handled = true;
        }

        // ---------------------------------------------------------------------------------
        // Closing
        // ---------------------------------------------------------------------------------

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closes without asking when no build is running.
            if (!running || recipe == null) return;
            if (MessageBox.Show(this, "A build is still running. Stop it and close?", "Recomp Cook", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Cancels the build and lets the window close.
            runCts?.Cancel();
        }
    }
}
