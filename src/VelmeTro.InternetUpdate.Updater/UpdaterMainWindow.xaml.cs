/*
 * Main window of the updater. It picks the update address, builds the view, and on load either
 * runs an automatic update with the wanted updates or preselects updates and searches
 * interactively. Any settings change starts a new search. The expandable panels refresh the cache
 * information and the installations list when they are opened.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.Updater.WpfTools;

namespace VelmeTro.InternetUpdate.Updater
{
    public partial class UpdaterMainWindow : Window
    {
        private readonly UpdaterArgs _args;

        public Settings Settings { get; } = new Settings();

        internal UpdaterMainWindow(UpdaterArgs args)
        {
            _args = args;
            // The saved chosen address is used unless the command line names one other than the default.
            Url chosen = Configurations.ReadMyUrls(new System.Collections.Generic.List<Url>());
            Url defaultUrl = Configurations.DefaultUrl;
            // For example, with no address given and a saved one present, the saved one is used. A
            // different address given on the command line wins. With neither, the default is used.
            Settings.Url = (args.Url == null || args.Url.Equals(defaultUrl)) && !chosen.IsEmpty
                ? chosen : args.Url ?? defaultUrl;
            InitializeComponent();
            // Subscribed after InitializeComponent, since updaterControl exists only from then on;
            // every settings property change starts a new search.
            Settings.PropertyChanged += (s, e) => updaterControl.SearchForUpdates();
        }

        /// <summary>
        /// The settings of the main window that holds the element; null outside one.
        /// </summary>
        public static Settings GetSettings(DependencyObject element)
        {
            // Walks up the visual tree from the element to the nearest enclosing main window.
            return VisualTreeHelperExtensions.FindAncestor<UpdaterMainWindow>(element)?.Settings;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_args.Automatic)
            {
                updaterControl.StartAutomaticUpdate(_args.WantedUpdates);
            }
            else
            {
                updaterControl.InitPreSelectedUpdates(_args.PreSelectedUpdates);
                updaterControl.SearchForUpdates();
            }
        }

        private void Settings_Expanded(object sender, RoutedEventArgs e)
        {
            settingsControl.CacheInfo.Update();
        }

        private void Installations_Expanded(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt from a fresh search every time the panel opens.
            listInstallations.ItemsSource = Runtime.SearchInstallations().Select(i => new UIInstallation(i)).ToList();
        }

        private void Installations_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string[] folders = (listInstallations.SelectedItem as UIInstallation)?.Inner.InstallationFolders;
            // Only the first installation folder is opened.
            if (folders != null && folders.Length > 0)
            {
                WindowsExplorer.Launch(folders[0]);
            }
        }
    }
}
