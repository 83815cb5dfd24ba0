/*
 * A WPF control that searches an update server for updatable modules, lists them against the
 * installations registered on this machine, and downloads and installs a chosen subset on a
 * BackgroundWorker. StartBackground picks a DoWork handler from an action name, and only one
 * operation can run at a time: _worker stays non-null until OnOperationCompleted clears it. A
 * search fills _results. On completion, ShowResults merges those results into the Updatables rows
 * through _mapUpdatables, matches each row to a registered installation, and rebuilds
 * _currentUpdatables. The download and install workers then walk _currentUpdatables, and the
 * Started setter recomputes which buttons are visible after each step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.ObjectModel;
using VelmeTro.InternetUpdate.RuntimeBase;
using static VelmeTro.InternetUpdate.RuntimeBase.Runtime;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;
using static VelmeTro.InternetUpdate.RuntimeBase.Registration.RegistrationFile;
using VelmeTro.InternetUpdate.Updater.WpfTools;
using System.IO;
using TELNELIN.UI.Core.Controls;

namespace VelmeTro.InternetUpdate.Updater
{
    public partial class UpdaterControl : LMSUserControl
    {
        /// <summary>
        /// underlying structure
        /// </summary>
        private ObservableCollection<UIUpdatable> _updatables =
          new ThreadSafeObservableCollection<UIUpdatable>();
        /// <summary>
        /// Advanced on every TestButton_Click; its value modulo the four demo texts picks the step,
        /// so clicks 1, 5, 9 and so on show the demo list and all others clear it.
        /// </summary>
        private int testIndex = 0;
        /// <summary>
        /// class to hold progress data for UI
        /// </summary>
        public class Action : INotifyPropertyChanged
        {
            /// <summary>
            /// Holds a percentage; ReportOperationProgress copies BackgroundWorker reports into it,
            /// and those range from 0 to 100.
            /// </summary>
            private int _progress;
            /// <summary>
            /// progress in percentage
            /// </summary>
            public int Progress
            {
                get { return _progress; }
                set
                {
                    // Skipping equal values keeps repeated reports, such as several
                    // ReportProgress(100) calls, from raising PropertyChanged again.
                    if (value != _progress)
                    {
                        _progress = value;
                        NotifyPropertyChanged("Progress");
                    }
                }
            }
            /// <summary>
            /// Shown until StartBackground, a worker or ShowCurrentUpdatesAsText replaces it.
            /// </summary>
            private string _text = "Searching for Updates..";
            public string Text
            {
                get { return _text; }
                set
                {
                    // Same guard as Progress: assigning an unchanged string raises no
                    // notification.
                    if (value != _text)
                    {
                        _text = value;
                        NotifyPropertyChanged("Text");
                    }
                }
            }
            /// <summary>
            /// Captured when the Action is built, which happens in the field initializer of the
            /// control, so this is the dispatcher of the thread that creates the control.
            /// </summary>
            private System.Windows.Threading.Dispatcher dispatcher =
              System.Windows.Threading.Dispatcher.CurrentDispatcher;

            private void NotifyPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    // The download and install workers assign Text and Progress from a worker
                    // thread. On the captured thread the event is raised at once; any other thread
                    // queues it to that dispatcher.
                    if (dispatcher.Thread == System.Threading.Thread.CurrentThread)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }
                    else
                    {
                        // BeginInvoke at DataBind priority queues the raise without blocking the
                        // worker. The handler list is read again when the queued call runs.
                        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind,
                          new System.Threading.ThreadStart(() => PropertyChanged(
                                this, new PropertyChangedEventArgs(propertyName))));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// Mirrored into CurrentOptionProperty by the CurrentOption setter; both start at
        /// UpdateNew.
        /// </summary>
        private UpdateOption _currentOption = UpdateOption.UpdateNew;
        public enum UpdateOption
        {
            UpdateNew,
            UpdateSelected
        };
        /// <summary>
        /// The single progress and text holder exposed as CurrentAction; it is never replaced, so
        /// bindings to it stay valid.
        /// </summary>
        private Action _action = new Action();
        /// <summary>
        /// Non-null exactly while an operation runs: set in StartBackground and cleared in
        /// OnOperationCompleted. StartBackground and FilterUpdatables both check it, so no second
        /// operation starts and the worker's list is not rebuilt underneath it.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Raw results of the last PerformLongRunningSearch; ShowResults turns them into rows.
        /// </summary>
        private IUpdatable[] _results;
        /// <summary>
        /// URL of the previous search. When PerformLongRunningSearch sees a different _url, it sets
        /// _isUrlChanged, which makes ShowResults drop the old rows instead of merging into them.
        /// </summary>
        private Url _lastUrl = Url.Empty;
        private bool _isUrlChanged = false;
        /// <summary>
        /// A fresh collector is created on every search and after every installation;
        /// DetectInstallations fills it through a MultiCollector together with _installations.
        /// </summary>
        private RegistrationFile.StandardCollector _detectedInstallations = null;
        /// <summary>
        /// Registered installations, read in the constructor and again after installing;
        /// ShowResults looks rows up in it by name.
        /// </summary>
        private RegistrationFile.StandardCollector _installations = null;
        /// <summary>
        /// Links search results to their existing rows, so a repeated search refreshes rows in
        /// place and keeps their marks instead of adding duplicates.
        /// </summary>
        private MapUIUpdatable _mapUpdatables = new MapUIUpdatable();
        /// <summary>
        /// The list the download and install workers process. It is rebuilt by FilterUpdatables or,
        /// for automatic updates, from wanted names in ShowResults.
        /// </summary>
        private List<UIUpdatable> _currentUpdatables = new List<UIUpdatable>();
        /// <summary>
        /// Snapshot of Url taken in StartBackground on the calling thread; the worker methods use
        /// only this copy.
        /// </summary>
        private Url _url = null;
        /// <summary>
        /// Names for the automatic update. StartAutomaticUpdate turns null into an empty array, so
        /// ShowResults always takes its wanted-names branch on that path.
        /// </summary>
        private string[] _wantedUpdates;
        /// <summary>
        /// Names to tick on the next ShowResults. They are consumed once and then replaced by an
        /// empty array.
        /// </summary>
        private string[] _preselUpdates = new string[0];
        /// <summary>
        /// Rows ticked by checkbox or preselection; the source for UpdateSelected and for
        /// GetSelectedUpdateNames.
        /// </summary>
        private List<UIUpdatable> _selectedUpdatables = new List<UIUpdatable>();
        /// <summary>
        /// Rows picked in the list view during the last selection change;
        /// MenuReinstallSelectedItem_Click reinstalls them.
        /// </summary>
        private List<UIUpdatable> _reinstallUpdatables = new List<UIUpdatable>();

        /// <summary>
        /// Exposes the worker's cancellation request as ICancelable, so Runtime observers can poll
        /// it during long steps.
        /// </summary>
        class Canceled : ICancelable
        {
            BackgroundWorker _worker;

            public Canceled(BackgroundWorker worker)
            {
                _worker = worker;
            }

            public bool IsCanceled
            {
                get
                {
                    // Read live on each poll, so a CancelAsync issued mid-download is seen at the
                    // next check.
                    return _worker.CancellationPending;
                }
            }
        }

        /// <summary>
        /// Turns per-chunk byte reports from several downloads into one overall percentage for the
        /// worker.
        /// </summary>
        class TotalDownloadProgress : IProgressWatch
        {
            private BackgroundWorker worker;
            private long totalSumBytes;
            private long downloaded;

            internal TotalDownloadProgress(BackgroundWorker worker, IUpdatable[] updatables)
            {
                this.worker = worker;
                this.totalSumBytes = 0;
                this.downloaded = 0;
                foreach (IUpdatable updatable in updatables)
                {
                    // Sums every updatable's size up front. For example, files of 300 and 700
                    // bytes give a total of 1000.
                    this.totalSumBytes += updatable.Installable.Downloadable.TotalBytes;
                }
            }

            public void SetBytesDownloaded(long bytecount)
            {
                // A zero total would divide by zero, so when nothing has a known size no progress
                // is reported at all.
                if (this.totalSumBytes > 0 && worker != null)
                {
                    // bytecount is added as an increment across all downloads. With a total of
                    // 1000, 500 bytes already counted and 250 more reported, the running sum is
                    // 750, giving 75%.
                    this.downloaded += bytecount;
                    // The arithmetic is done in double before the cast, so large long byte counts
                    // do not overflow an int before the division.
                    this.worker.ReportProgress((int)((100.0 * this.downloaded) / this.totalSumBytes));
                }
            }
        }

        /// <summary>
        /// Reads registered installations before anything is shown. Failures go to
        /// Runtime.ExceptionCollector instead of propagating, so the control still loads with an
        /// empty collector.
        /// </summary>
        public UpdaterControl()
        {
            InitializeComponent();
            // read installations
            this._installations = new RegistrationFile.StandardCollector();
            try
            {
                Runtime.ReadInstallations(this._installations);
            }
            catch (Exception x)
            {
                Runtime.ExceptionCollector.Add(x);
            }
            // Inside the self-update process, points the self registration file at the first
            // registered folder of the self-updatable, or at an empty string when it has no
            // registration or no folders.
            if (SelfUpdate.IsStillRunning)
            {
                try
                {
                    RegistrationFile.StandardCollector selfCollector = new RegistrationFile.StandardCollector();
                    Runtime.SelfRegistrationFile.ReadInstallations(selfCollector);
                    Installation install = selfCollector.Find(Runtime.SelfUpdatableName);
                    string installDir = String.Empty;
                    if (install != null && install.InstallationFolders.Length > 0)
                        installDir = install.InstallationFolders[0];
                    Runtime.SetSelfRegistrationFileDirectory(installDir);
                }
                catch (Exception x)
                {
                    Runtime.ExceptionCollector.Add(x);
                }
            }
            // _all already starts false, so the All setter sees no change here; the collection
            // filter is applied by ShowResults after each operation.
            All = false;
        }

        /// <summary>
        /// for UI testing only
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            string[] texts = new string[]{
                "Searching for Updates..",
                "Downloading Module..",
                "Installing 1 of 10 components\r\nbla bla..",
                "Installing 2 of 17 components\r\nbla bla\r\nmore bla bla.." };
            // The local shadows the field. The field is post-incremented first, and the old value
            // modulo four selects the step.
            int testIndex = this.testIndex++ % texts.Length;
            if (0 == testIndex)
            {
                SearchForUpdatesDemo();
            }
            else
            {
                _updatables.Clear();
            }
            CurrentAction.Progress += 10;
        }

        /// <summary>
        /// Fills the list with two fixed rows, one New and one without a state, for layout checks.
        /// </summary>
        private void SearchForUpdatesDemo()
        {
            _updatables.Clear();
            _updatables.Add(new UIUpdatable()
            {
                Name = "Camera Module",
                InstalledVersion = "2010.4",
                CurrentState = UpdatableState.New
            });
            _updatables.Add(new UIUpdatable()
            {
                Name = "Sample Databases",
                InstalledVersion = "2010.4",
                CurrentState = UpdatableState.None,
                Description = new EmbeddedUpdateDescriptionPlainText(
                  "Some configuration Databases|nfor example objective lenses, fkeys, ...".Split("|".ToCharArray()))
            });
        }

        /// <summary>
        /// real updates from search
        /// </summary>
        public ObservableCollection<UIUpdatable> Updatables
        {
            get
            {
                return _updatables;
            }
        }

        private IList<UIUpdatable> CurrentUpdatables
        {
            get
            {
                return _currentUpdatables;
            }
        }

        /// <summary>
        /// Write-only. While running, only Cancel is visible. When idle, Start shows if any current
        /// row is not downloaded, Install shows if any is downloaded, and the options show if any
        /// row is New.
        /// </summary>
        private bool Started
        {
            set
            {
                this.StartButton.Visibility =
                  (!value) && this.DownloadIncomplete ? Visibility.Visible : Visibility.Collapsed;
                this.CancelButton.Visibility =
                  (value) ? Visibility.Visible : Visibility.Collapsed;
                this.InstallButton.Visibility =
                  (!value) && this.ReadyForInstall ? Visibility.Visible : Visibility.Collapsed;
                this.OptionsControl.Visibility =
                  (!value) && this.OptionsAvailable ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns false for an empty current list, so Start stays hidden when nothing is selected
        /// for update.
        /// </summary>
        private bool DownloadIncomplete
        {
            get
            {
                IList<UIUpdatable> uis = this.CurrentUpdatables;
                if (uis.Count > 0)
                {
                    foreach (UIUpdatable ui in uis)
                    {
                        if (!ui.Downloaded)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as one current row is downloaded; the install worker then installs
        /// only those rows.
        /// </summary>
        private bool ReadyForInstall
        {
            get
            {
                IList<UIUpdatable> uis = this.CurrentUpdatables;
                if (uis.Count > 0)
                {
                    foreach (UIUpdatable ui in uis)
                    {
                        if (ui.Downloaded)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// returns false if no update buttons should be sholown in group box
        /// </summary>
        private bool OptionsAvailable
        {
            // Looks at all rows, not only the current ones, so the options stay visible when the
            // filter has emptied the current list.
            get
            {
                ObservableCollection<UIUpdatable> uis = this.Updatables;
                if (uis.Count > 0)
                {
                    foreach (UIUpdatable ui in uis)
                    {
                        if (ui.CurrentState == UpdatableState.New)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Read from the main window's settings each time; it is null when there are no settings,
        /// and StartBackground copies that null into _url.
        /// </summary>
        private Url Url
        {
            get
            {
                Settings settings = UpdaterMainWindow.GetSettings(this);
                if (settings == null)
                {
                    return null;
                }
                return settings.Url;
            }
        }

        public Action CurrentAction
        {
            get { return _action; }
        }

        public UpdateOption CurrentOption
        {
            get { return _currentOption; }
            set
            {
                // Compared before assigning. On a change, the current list is refiltered, the
                // dependency property is updated, and the buttons are refreshed unless a worker
                // runs.
                bool notify = (value != _currentOption);
                _currentOption = value;
                if (notify)
                {
                    this.FilterUpdatables(value);
                    // SetValue calls OnCurrentOptionChanged, which assigns the same value back;
                    // notify is false on that pass, so the recursion stops after one step.
                    this.SetValue(CurrentOptionProperty, value);
                    if (_worker == null) this.Started = false;
                }
            }
        }
        /// <summary>
        /// Lets XAML bind the option. Its default, UpdateNew, matches the initial _currentOption.
        /// </summary>
        public static readonly DependencyProperty CurrentOptionProperty =
          DependencyProperty.Register("CurrentOption", typeof(UpdateOption), typeof(UpdaterControl),
          new PropertyMetadata(UpdateOption.UpdateNew, OnCurrentOptionChanged));
        /// <summary>
        /// Routes binding-side changes into the CLR setter, so filtering happens however the option
        /// is changed.
        /// </summary>
        private static void OnCurrentOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpdaterControl control = d as UpdaterControl;
            control.CurrentOption = (UpdateOption)e.NewValue;
        }

        /// <summary>
        /// _worker must be cleared before ShowResults: ShowResults calls FilterUpdatables, which
        /// returns without doing anything while _worker is set.
        /// </summary>
        private void OnOperationCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker = null;
            this.ShowResults();
            this.Started = false;
        }

        private void ReportOperationProgress(object sender, ProgressChangedEventArgs e)
        {
            // BackgroundWorker raises ProgressChanged on the thread that started it, so Progress
            // is set there.
            this.CurrentAction.Progress = e.ProgressPercentage;
        }

        private void FilterUpdatables(UpdateOption option)
        {
            FilterUpdatables(option, _selectedUpdatables);
        }

        /// <summary>
        /// Keeps only New rows. Under UpdateSelected the ticked rows are the source; under
        /// UpdateNew all rows are the source, minus optional ones. For example, an optional New row
        /// is listed only under UpdateSelected.
        /// </summary>
        private void FilterUpdatables(UpdateOption option, IList<UIUpdatable> selectedUpdatables)
        {
            // _currentUpdatables is cleared and refilled in place because the download and install
            // workers read it through CurrentUpdatables; while one runs it is left alone.
            if (_worker != null) return;
            List<UIUpdatable> filtered = this._currentUpdatables;
            filtered.Clear();
            IList<UIUpdatable> uiUps = (option == UpdateOption.UpdateSelected) ? _selectedUpdatables : Updatables;
            foreach (UIUpdatable ui in uiUps)
            {
                if (ui.CurrentState == UpdatableState.New)
                {
                    if (ui.IsOptional && option == UpdateOption.UpdateNew)
                    {
                        //skip
                    }
                    else
                    {
                        filtered.Add(ui);
                    }
                }
            }
            // Refreshes CurrentAction.Text so it names the rows that Start and Install would act
            // on.
            this.ShowCurrentUpdatesAsText();
        }

        private void ShowResults()
        {
            ShowResults(null);
        }
        private void ShowResults(string[] wantedUpdates)
        {
            // The current list is always rebuilt below, either by filter or from wanted names.
            this._currentUpdatables.Clear();
            RegistrationFile.StandardCollector installed = this._installations;
            List<UIUpdatable> newbies = new List<UIUpdatable>();
            // With no results, or after the URL changed, every row, mapping and tick is dropped.
            // Otherwise existing rows are kept and refreshed, so ticks survive a repeated search.
            if (_results == null || _results.Length < 1 || _isUrlChanged)
            {
                _isUrlChanged = false;
                this._mapUpdatables.Clear();
                this._selectedUpdatables.Clear();
                if (this.Updatables.Count > 0)
                {
                    this.Updatables.Clear();
                }
            }
            if (_results != null)
            {
                foreach (IUpdatable result in _results)
                {
                    // A known result keeps its row and only swaps the wrapped data; an unknown one
                    // gets a new row that is recorded in newbies.
                    UIUpdatable ui = this._mapUpdatables.Find(result);
                    if (ui != null)
                    {
                        ui.Wrapped = result;
                    }
                    else
                    {
                        this.Updatables.Add(ui = new UIUpdatable(result));
                        // The new row uses the collection's dispatcher, so its own change
                        // notifications reach the thread that owns the list.
                        ui.SetDispatcher(
                          (this.Updatables as ThreadSafeObservableCollection<UIUpdatable>).Dispatcher);
                        newbies.Add(ui);
                    }
                    // Rows are matched to registrations by name; with no collector, every row has
                    // no installation.
                    ui.Installation = (installed == null) ? null : installed.Find(ui.Name);
                    if (ui.Installation == null && installed != null)
                    {
                        // An optional expansion with no registration of its own, whose parent is
                        // registered and not deleted, gets a synthetic installation. That
                        // installation takes the parent's folders and registration time and has
                        // version "0.0".
                        if (ui.IsOptional && ui.ExpandsName != null)
                        {
                            Installation registeredParent = installed.Find(ui.ExpandsName);
                            if ((registeredParent != null) && (!registeredParent.Deleted))
                            {
                                Installation fake = new Installation(ui.Name);
                                fake.InstallationFolders = registeredParent.InstallationFolders;
                                fake.RegistrationTime = registeredParent.RegistrationTime;
                                fake.Version = "0.0";
                                // If the expansion rules reject the registered parent, the row is
                                // set to Except.
                                if (!ui.Wrapped.ExpansionRules.RulesChecked(registeredParent))
                                {
                                    ui.CurrentState = UpdatableState.Except;
                                }
                                ui.Installation = fake;
                            }
                        }
                    }
                    else if ((ui.Installation != null) && (installed != null) && (ui.ExpandsName != null))
                    {
                        // Expansions that are already registered are also checked against their
                        // parent's rules, so they can become Except too.
                        Installation registeredParent = installed.Find(ui.ExpandsName);
                        if ((registeredParent != null) && (!registeredParent.Deleted))
                        {
                            if (!ui.Wrapped.ExpansionRules.RulesChecked(registeredParent))
                            {
                                ui.CurrentState = UpdatableState.Except;
                            }
                        }
                    }
                }
            }
            if (newbies.Count > 0)
            {
                foreach (UIUpdatable ui in newbies)
                {
                    // New rows are added to the map only after the loop, so later searches find
                    // them.
                    this._mapUpdatables.Add(ui);
                }
            }
            // filter
            this.SetCollectionViewFilter(_all);
            // foreward to structure
            if (wantedUpdates == null)
            {
                // Normal path: the current list follows the selected option.
                this.FilterUpdatables(this.CurrentOption);
            }
            else
            {
                // Automatic path, running on the worker thread while _worker is set, where
                // FilterUpdatables would return at once. The list is filled directly with every
                // row matching a wanted name whose state passes HasUpdatableState, whatever the
                // option. An empty array leaves it empty.
                foreach (string wantedUpdate in wantedUpdates)
                {
                    foreach (UIUpdatable ui in this._mapUpdatables.FindAll(wantedUpdate))
                    {
                        if (UIUpdatable.HasUpdatableState(ui.CurrentState))
                        {
                            this._currentUpdatables.Add(ui);
                        }
                    }
                }
                this.ShowCurrentUpdatesAsText();
            }

            // Ticks the rows named by InitPreSelectedUpdates, if their state passes
            // HasUpdatableState, and then clears the names so later searches do not tick them
            // again.
            if (this._preselUpdates != null && this._preselUpdates.Length > 0)
            {
                foreach (string preselUpdate in _preselUpdates)
                {
                    foreach (UIUpdatable ui in this._mapUpdatables.FindAll(preselUpdate))
                    {
                        if (UIUpdatable.HasUpdatableState(ui.CurrentState))
                        {
                            this._selectedUpdatables.Add(ui);
                            ui.IsMarkedForUpdate = true;
                        }
                    }
                }
                this._preselUpdates = new string[0];
            }
        }

        /// <summary>
        /// Takes effect at the next ShowResults, that is, after the next completed operation.
        /// </summary>
        public void InitPreSelectedUpdates(string[] value)
        {
            _preselUpdates = value;
        }

        /// <summary>
        /// Skips null entries. The result feeds the elevated restart in
        /// CheckInstallationPrerequisites, even when the option is UpdateNew.
        /// </summary>
        public string[] GetSelectedUpdateNames()
        {
            List<string> list = new List<string>();
            if (_selectedUpdatables != null)
            {
                foreach (UIUpdatable ui in _selectedUpdatables)
                {
                    if (ui != null)
                    {
                        list.Add(ui.Name);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Two rows named A and B give the translated "Updates:" followed by "A", "B"; a single row
        /// uses the singular label.
        /// </summary>
        private void ShowCurrentUpdatesAsText()
        {
            if (_currentUpdatables != null && _currentUpdatables.Count > 0)
            {
                StringBuilder listText =
                  new StringBuilder((_currentUpdatables.Count > 1) ?
                    Localization.TranslateString("Updates", "Updates:") :
                    Localization.TranslateString("Update", "Update:"));
                listText.Append(" ");
                int ix = 0;
                foreach (UIUpdatable ui in _currentUpdatables)
                {
                    if (ix++ > 0)
                    {
                        listText.Append(", ");
                    }
                    listText.Append('"');
                    listText.Append(ui.Name);
                    listText.Append('"');
                }
                this.CurrentAction.Text = listText.ToString();
            }
            else
            {
                // With no current rows, the text says "No Updates" if the search found any rows at
                // all, and says the service is unavailable if it found none.
                this.CurrentAction.Text =
                  (this._updatables.Count > 0) ? Localization.TranslateString("NoUpdates", "No Updates") :
                    Localization.TranslateString("UpdateServiceIsNotAvailable", "Update service is not available");
            }
        }

        /// <summary>
        /// Drops wrappers without wrapped data; the result sizes TotalDownloadProgress.
        /// </summary>
        private static IUpdatable[] Convert(IList<UIUpdatable> wrappers)
        {
            List<IUpdatable> updatables = new List<IUpdatable>();
            foreach (UIUpdatable wrapper in wrappers)
            {
                if (wrapper.Wrapped != null)
                {
                    updatables.Add(wrapper.Wrapped);
                }
            }
            return updatables.ToArray();
        }

        /// <summary>
        /// Same conversion for arrays: wrappers without wrapped data are dropped.
        /// </summary>
        private static IUpdatable[] Convert(UIUpdatable[] wrappers)
        {
            List<IUpdatable> updatables = new List<IUpdatable>();
            foreach (UIUpdatable wrapper in wrappers)
            {
                if (wrapper.Wrapped != null)
                {
                    updatables.Add(wrapper.Wrapped);
                }
            }
            return updatables.ToArray();
        }

        /// <summary>
        /// Used for action names that StartBackground does not know: it waits five seconds and then
        /// reports 100%.
        /// </summary>
        private void PerformLongRunningOperation(object sender, DoWorkEventArgs e)
        {
            var senderAsBGW = sender as BackgroundWorker;
            System.Threading.Thread.Sleep(5000);
            // Report that the task is complete
            senderAsBGW.ReportProgress(100);
        }

        /// <summary>
        /// Runs on the worker thread. It records a URL change, fetches results, then re-runs
        /// installation detection into both collectors, all under one cancelable observer.
        /// </summary>
        private void PerformLongRunningSearch(object sender, DoWorkEventArgs e)
        {
            var senderAsBGW = sender as BackgroundWorker;
            if (this._url != this._lastUrl)
            {
                this._lastUrl = this._url;
                this._isUrlChanged = true;
                Runtime.Tracer.Add("Searching for Updates URL is changed!");
            }
            Runtime.UpdateObserver observer = new Runtime.UpdateObserver(new Canceled(senderAsBGW));
            this._results = Runtime.SearchForUpdates(this._url, observer);
            this._detectedInstallations = new RegistrationFile.StandardCollector();
            // Detectors come from the same URL, and a fresh detected collector is passed along
            // with the registered one.
            Runtime.DetectInstallations(Runtime.SearchForDetectors(this._url, observer),
              new RegistrationFile.MultiCollector(this._installations, this._detectedInstallations),
              observer);

            // Report that the search is complete
            senderAsBGW.ReportProgress(100);
        }

        /// <summary>
        /// Downloads current rows in order. A failing row is recorded in ExceptionCollector and the
        /// loop moves on to the next row.
        /// </summary>
        private void PerformLongRunningDownload(object sender, DoWorkEventArgs e)
        {
            var senderAsBGW = sender as BackgroundWorker;
            IList<UIUpdatable> uis = this.CurrentUpdatables;
            if (uis != null)
            {
                senderAsBGW.ReportProgress(0);
                // The total counts only rows with wrapped data, matching the rows the loop
                // downloads.
                TotalDownloadProgress totalProgress = new TotalDownloadProgress(senderAsBGW, Convert(uis));
                for (int ix = 0; ix < uis.Count; ix++)
                {
                    IUpdatable updatable = uis[ix].Wrapped;
                    if (updatable != null)
                    {
                        // Cleared first, so a failed download leaves the row not downloaded. That
                        // keeps it out of the install worker and keeps Start visible.
                        uis[ix].Downloaded = false;
                        string actionString = "Downloading \"" + updatable.Name + "\"";
                        // Assigned from the worker thread; Action forwards the notification to its
                        // dispatcher.
                        this.CurrentAction.Text = actionString + "..";
                        try
                        {
                            updatable.Installable.Downloadable.Download(
                              new Runtime.UpdateObserver(new Canceled(senderAsBGW),
                                new Runtime.ProgressWatchers(totalProgress, uis[ix].CreateProgressWatch())));
                            // Taken from the downloadable's own state rather than assumed after a
                            // call that returned normally.
                            uis[ix].Downloaded = updatable.Installable.Downloadable.IsDownloaded;
                            this.CurrentAction.Text = actionString + " ok";
                        }
                        catch (Exception x)
                        {
                            Runtime.ExceptionCollector.Add(x);
                            this.CurrentAction.Text = actionString + " failed";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Installs only rows already downloaded, and reports progress by count: with four rows the
        /// bar goes 25, 50, 75, 100.
        /// </summary>
        private void PerformLongRunningInstallation(object sender, DoWorkEventArgs e)
        {
            var senderAsBGW = sender as BackgroundWorker;
            IList<UIUpdatable> uis = this.CurrentUpdatables;
            if (uis != null)
            {
                senderAsBGW.ReportProgress(0);
                List<UIUpdatable> downloadeds = new List<UIUpdatable>();
                foreach (UIUpdatable ui in uis)
                {
                    if (ui.Downloaded)
                    {
                        downloadeds.Add(ui);
                    }
                }
                int ix = 0;
                foreach (UIUpdatable ui in downloadeds)
                {
                    IUpdatable updatable = ui.Wrapped;
                    if (updatable != null)
                    {
                        string actionString = "Installing \"" + updatable.Name + "\"";
                        this.CurrentAction.Text = actionString + "..";
                        try
                        {
                            // Installs into the row's directory; only a call that returns normally
                            // updates InstalledVersion to the offered Version.
                            updatable.Installable.Install(ui.InstallationDirectory, new Runtime.UpdateObserver(new Canceled(senderAsBGW)));
                            ui.InstalledVersion = ui.Version;
                            this.CurrentAction.Text = actionString + " ok";
                        }
                        catch (Exception x)
                        {
                            Runtime.ExceptionCollector.Add(x);
                            this.CurrentAction.Text = actionString + " failed";
                        }
                    }
                    // Reported even when a row fails or has no wrapped data, so the bar still
                    // reaches 100. downloadeds.Count is at least one inside this loop.
                    senderAsBGW.ReportProgress(100 * (ix + 1) / downloadeds.Count);
                    ix++;
                }
            }
            // read installations
            if (this._installations != null)
            {
                try
                {
                    // Registrations and detections are re-read after installing, so the next
                    // ShowResults matches rows against the new versions.
                    Runtime.ReadInstallations(this._installations);
                    this._detectedInstallations = new RegistrationFile.StandardCollector();
                    Runtime.UpdateObserver observer = new Runtime.UpdateObserver(new Canceled(senderAsBGW));
                    Runtime.DetectInstallations(Runtime.SearchForDetectors(this._url, observer),
                      new RegistrationFile.MultiCollector(this._installations, this._detectedInstallations),
                      observer);
                }
                catch (Exception x)
                {
                    Runtime.ExceptionCollector.Add(x);
                }
            }
        }

        /// <summary>
        /// Runs search, result mapping, download and install in sequence on one worker, each step
        /// only while e.Cancel is still false.
        /// </summary>
        private void PerformLongRunningAutomaticUpdate(object sender, DoWorkEventArgs e)
        {
            if (!e.Cancel)
            {
                this.PerformLongRunningSearch(sender, e);
            }
            if (!e.Cancel)
            {
                // Called on the worker thread with the wanted names; SetCollectionViewFilter hops
                // to the control's dispatcher by itself.
                this.ShowResults(this._wantedUpdates);
            }
            if (!e.Cancel)
            {
                this.PerformLongRunningDownload(sender, e);
            }
            if (!e.Cancel)
            {
                this.PerformLongRunningInstallation(sender, e);
            }
        }

        /// <summary>
        /// A null argument becomes an empty array, which makes ShowResults build an empty current
        /// list instead of applying the option filter.
        /// </summary>
        public void StartAutomaticUpdate(string[] wantedUpdates)
        {
            this._wantedUpdates =
              (wantedUpdates != null) ? wantedUpdates : new string[0];
            this.StartBackground("autoupdate");
        }

        public void SearchForUpdates()
        {
            this.StartBackground("search");
        }

        /// <summary>
        /// Refused while an operation runs. Otherwise it snapshots the URL, resets progress,
        /// attaches the handler chosen by action and starts the worker.
        /// </summary>
        public void StartBackground(string action)
        {
            if (_worker != null)
            {
                //allready started!
                return;
            }
            this._url = this.Url;
            this.CurrentAction.Progress = 0;
            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.WorkerReportsProgress = true;
            switch (action)
            {
                // "ignore" attaches no work, so the worker completes at once and only
                // OnOperationCompleted runs, which redraws the results.
                case "ignore":
                    break;
                case "search":
                    this.CurrentAction.Text =
                      Localization.TranslateString("SearchingForUpdates", "Searching for Updates..");
                    _worker.DoWork += new DoWorkEventHandler(this.PerformLongRunningSearch);
                    break;
                case "download":
                    this.CurrentAction.Text =
                      Localization.TranslateString("DownloadingUpdates", "Downloading Updates..");
                    _worker.DoWork += new DoWorkEventHandler(this.PerformLongRunningDownload);
                    break;
                case "install":
                    this.CurrentAction.Text =
                      Localization.TranslateString("InstallingUpdates", "Installing Updates..");
                    _worker.DoWork += new DoWorkEventHandler(this.PerformLongRunningInstallation);
                    break;
                // No text is set here; each chained step sets its own.
                case "autoupdate":
                    _worker.DoWork += new DoWorkEventHandler(this.PerformLongRunningAutomaticUpdate);
                    break;
                default:
                    _worker.DoWork += new DoWorkEventHandler(this.PerformLongRunningOperation);
                    break;
            }
            // Both handlers run on the starting thread; completion clears _worker and redraws the
            // results.
            _worker.ProgressChanged += new ProgressChangedEventHandler(this.ReportOperationProgress);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.OnOperationCompleted);
            // Buttons switch to the running layout before the work starts.
            this.Started = true;
            _worker.RunWorkerAsync();
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing true makes the check return true at once, so downloading starts without the
            // process or elevation checks.
            if (this.CheckInstallationPrerequisites(true))
            {
                this.StartBackground("download");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_worker != null)
            {
                // CancelAsync only requests a stop; the worker ends when its loop or observer sees
                // the flag.
                this._worker.CancelAsync();
            }
            // Buttons return at once to the idle layout, but StartBackground still refuses to
            // start until OnOperationCompleted clears _worker.
            this.Started = false;
        }

        /// <summary>
        /// returns true if installation may proceed
        /// </summary>
        /// <param name="flagEarly">must be true for elevation checks</param>
        /// <returns>return false if installation may not proceed</returns>
        private bool CheckInstallationPrerequisites(bool flagEarly = false)
        {
            // With flagEarly true nothing is checked. From here on flagEarly is false, so report
            // is true.
            if (flagEarly)
            {
                return true;
            }
            bool report = !flagEarly;
            IList<UIUpdatable> uis = this.CurrentUpdatables;
            List<String> foldersNeedElevation = new List<string>();
            bool installSelfUpdate = false;
            foreach (UIUpdatable ui in uis)
            {
                // Only non-empty directories that exist are checked for elevation and self-update.
                if ((ui.InstallationDirectory.Length > 0) && Directory.Exists(ui.InstallationDirectory))
                {
                    if (UAC.NeedsElevation(ui.InstallationDirectory))
                    {
                        foldersNeedElevation.Add(ui.InstallationDirectory);
                    }
                    if (ui.SelfUpdate)
                    {
                        installSelfUpdate = true;
                    }
                }
                if ((ui.Wrapped != null) && (ui.Wrapped.Cautions != null))
                {
                    // When ProcessChecker reports that the user declined over the cautions,
                    // installation stops here.
                    if (report && !ProcessChecker.CheckRunning(ui.Wrapped.Cautions, ui.Installation))
                    {
                        Runtime.Tracer.Add("update canceled by user (cautions)");
                        if (report)
                        {
                            return false;
                        }
                    }
                }
            }
            if (report)
            {
                // A self-update that is not already running in the self-update process must
                // restart the application. This branch returns false whatever the user answers; on
                // Yes and a successful launch, the main window is closed.
                if (installSelfUpdate && !SelfUpdate.IsStillRunning)
                {
                    string msg = "For selfupdate a restart of the application is required!";
                    if (foldersNeedElevation.Count > 0)
                    {
                        // Lists the folders that need elevation, so the relaunch can be asked to
                        // elevate.
                        msg += "\r\nNeed elevation (Run As Administrator) to access " + String.Join("\r\n", foldersNeedElevation.ToArray());
                    }
                    if (MessageBox.Show(msg, "SelfUpdate!", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        if (SelfUpdate.Launch(
                          UpdaterArgs.CreateSelfUpdateArgs(
                            this.Url, Runtime.SelfUpdatableName).ToArgs(),
                          foldersNeedElevation.Count > 0))
                        {
                            // quit this process
                            Application.Current.MainWindow.Close();
                        }
                    }
                    if (report)
                    {
                        return false;
                    }
                }
            }
            // Other protected folders need an elevated restart, which receives the URL and the
            // ticked names. It returns false whatever the answer, so nothing is installed in this
            // process.
            if (foldersNeedElevation.Count > 0 && !UAC.Elevated)
            {
                if (MessageBox.Show("Need an elevated restart of the application (Run As Administrator) to access " +
                  String.Join("\r\n", foldersNeedElevation.ToArray()), "More Rights are required!",
                  MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // elevated restart
                    UAC.Elevate(
                      UpdaterArgs.CreateArgs(this.Url.Value,
                        GetSelectedUpdateNames()).ToArgs());
                    // quit this process
                    Application.Current.MainWindow.Close();
                }
                if (report)
                {
                    return false;
                }
            }
            return true;
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs the full checks; only a true result starts the install worker.
            if (this.CheckInstallationPrerequisites(false))
            {
                this.StartBackground("install");
            }
        }

        private void MenuUpdateSelectedItem_Click(object sender, RoutedEventArgs e)
        {
            // Switches the current list to the ticked rows through the CurrentOption setter.
            this.CurrentOption = UpdateOption.UpdateSelected;
        }

        private void OptionUpdateNew_Click(object sender, RoutedEventArgs e)
        {
            // Switches back to all New, non-optional rows.
            this.CurrentOption = UpdateOption.UpdateNew;
        }

        private void MenuReinstallSelectedItem_Click(object sender, RoutedEventArgs e)
        {
            List<string> names = new List<string>();
            // Names come from the rows picked in the list view, not from the ticked ones.
            _reinstallUpdatables.ForEach(o => names.Add(o.Name));
            if (names.Count > 0)
            {
                if (MessageBox.Show("Do yo really want to install " + String.Join(", ", names.ToArray()) + " again?",
                  "Warning", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Goes through the automatic path, which searches again and selects rows by
                    // these names independent of the option.
                    StartAutomaticUpdate(names.ToArray());
                }
            }
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilt only from this event's AddedItems; non-UIUpdatable items are skipped.
            var list = this._reinstallUpdatables;
            list.Clear();
            foreach (var item in e.AddedItems)
            {
                UIUpdatable ui = item as UIUpdatable;
                if (ui != null)
                {
                    list.Add(ui);
                }
            }
            // Under UpdateSelected the current list is refreshed after each selection change.
            if (this.CurrentOption == UpdateOption.UpdateSelected)
            {
                this.FilterUpdatables(UpdateOption.UpdateSelected, list);
            }
            // Buttons are refreshed only when idle; during an operation, the running layout stays.
            if (_worker == null)
            {
                this.Started = false;
            }
        }

        /// <summary>
        /// Reads IsMarkedForUpdate from the row bound to the clicked checkbox and adds the row to,
        /// or removes it from, the ticked list.
        /// </summary>
        private void LMSCheckBoxSelect_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as FrameworkElement;
            if (item.DataContext is UIUpdatable)
            {
                var uiUpdatable = item.DataContext as UIUpdatable;
                bool value = uiUpdatable.IsMarkedForUpdate;
                if (value)
                {
                    this._selectedUpdatables.Add(uiUpdatable);
                }
                else
                {
                    this._selectedUpdatables.Remove(uiUpdatable);
                }
                if (this.CurrentOption == UpdateOption.UpdateSelected)
                {
                    // Refilters only under UpdateSelected, since UpdateNew ignores ticks.
                    this.FilterUpdatables(UpdateOption.UpdateSelected);
                }
                if (_worker == null)
                {
                    this.Started = false;
                }
            }
        }

        bool _all = false;
        /// <summary>
        /// True shows every row. False hides rows that are not installed, rows whose offered
        /// version is below the installed one, and rows whose state is PreOld or later.
        /// </summary>
        public bool All
        {
            get { return _all; }
            set
            {
                if (_all != value)
                {
                    _all = value;
                    this.SetCollectionViewFilter(value);
                }
            }
        }

        private void SetCollectionViewFilter(bool value)
        {
            // The default view belongs to the calling thread, so the filter is set on the control's.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new System.Action(() => this.SetCollectionViewFilter(value)));
                return;
            }
            // The default view is shared by every binding to Updatables, so the filter affects all
            // of them.
            var collectionView = CollectionViewSource.GetDefaultView(this.Updatables);
            if (!value)
            {
                // Keeps a row only if InstalledVersion is non-empty, UpdatableVersion.Compare of
                // Version against InstalledVersion is not negative, and CurrentState lies before
                // PreOld in the enum order. For example, a row with an empty InstalledVersion is
                // hidden.
                collectionView.Filter = (o =>
                  ((o as UIUpdatable).InstalledVersion.Length > 0) &&
                  UpdatableVersion.Compare(
                    (o as UIUpdatable).Version,
                    (o as UIUpdatable).InstalledVersion) >= 0 &&
                  ((o as UIUpdatable).CurrentState < UpdatableState.PreOld));
            }
            else
            {
                // With no filter, every row is shown.
                collectionView.Filter = null;
            }
        }
    }
}
