/*
 * Wraps an IUpdatable as a bindable item for the updater UI. Setting Wrapped copies name, version,
 * size, download flag, description, image and rule text. Setting Installation afterwards supplies
 * the installed version, whose comparison with Version decides CurrentState. A failed rule check
 * moves that state into the Except range. Download progress arrives through MyProgressWatch, which
 * adds byte counts to TotalBytesDownloaded. MapUIUpdatable indexes instances by a "name/version"
 * key and groups them by name, so each name and version maps to a single shared instance.
 */
using System;
using System.Collections.Generic;
using VelmeTro.InternetUpdate.RuntimeBase;
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// NotifyPropertyChanged comes from the base class; auto-properties such as Name, ImagePath or
    /// Description raise no notification when set.
    /// </summary>
    public class UIUpdatable : MTNotificationBase
    {
        #region fields
        private IUpdatable _updatable;
        /// <summary>
        /// Registration record matched to this updatable; it stays null until Installation is
        /// assigned.
        /// </summary>
        private Installation _installation = null;
        private bool _downloaded;
        private long _totalBytes = 0;
        private long _totalBytesDownloaded;
        private UpdatableState _currentState;
        private bool _isMarkedForUpdate;
        #endregion

        public UIUpdatable() { }

        internal UIUpdatable(IUpdatable updatable)
        {
            Wrapped = updatable;
        }

        internal IUpdatable Wrapped
        {
            get { return _updatable; }
            set
            {
                IUpdatable updatable = value;
                _updatable = updatable;

                Name = updatable.Name;
                DisplayName = updatable.DisplayName;
                Version = updatable.Version;

                IsOptional = updatable.IsOptional;

                // Left null when the updatable has no expansion rules.
                ExpandsName = updatable.ExpansionRules != null ? updatable.ExpansionRules.ExpandsName : null;

                // Size and download state are copied only when a downloadable installable exists;
                // otherwise TotalBytes and Downloaded keep their earlier values.
                if (updatable.Installable != null && updatable.Installable.Downloadable != null)
                {
                    // TotalBytes is set before Downloaded so that a true Downloaded copies the
                    // real total into TotalBytesDownloaded and not the old one.
                    TotalBytes = updatable.Installable.Downloadable.TotalBytes;
                    Downloaded = updatable.Installable.Downloadable.IsDownloaded;
                }

                if (updatable.Description != null)
                    // use the XML description
                    Description = updatable.Description;

                // SelfUpdate reads _updatable, which has to be assigned above for this check to
                // see the new updatable.
                if (this.SelfUpdate)
                    // use self updater icon
                    ImagePath = "./Resources/icons/Updater256.png";

                // Assigned after the self-update icon, so an image path from the description takes
                // precedence over it.
                if (updatable.Description != null && updatable.Description.ImagePath != null)
                    // default to module image as described in XML
                    ImagePath = updatable.Description.ImagePath;

                // Both rule texts are passed, and either may be null when the matching rule set is
                // missing.
                RulesText = UpdateRule.CombineRulesTexts(new string[] { (updatable.Rules != null ? updatable.Rules.RulesText : null), (updatable.ExpansionRules != null ? updatable.ExpansionRules.RulesText : null) });

            }
        }

        public bool SelfUpdate
        {
            // True only for a wrapped updatable whose name equals Runtime.SelfUpdatableName; false
            // before Wrapped is set.
            get { return _updatable != null && _updatable.Name == Runtime.SelfUpdatableName; }
        }

        /// <summary>
        /// Gets or sets the unique name of the IUpdatable.
        /// </summary>
        public string Name {get;set;}

        /// <summary>
        /// Gets or sets the version of the IUpdatable.
        /// </summary>
        public string Version {get;set;}

        /// <summary>
        /// Gets or sets whether thE IUpdatable is optional.
        /// </summary>
        public bool IsOptional {get;set;}

        /// <summary>
        /// Gets or sets the display name of the IUpdatable.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        public string DisplayName { get; set; }

        public string RulesText { get; set; }

        internal static string GetUniqueKey(string name, string version)
        {
            // Example: name Core and version 1.2 give "Core/1.2"; null parts concatenate as empty
            // strings, so two nulls give "/".
            return name + "/" + version;
        }
        internal static string GetUniqueKey(IUpdatable updatable)
        {
            // A null updatable has no key; Find checks for null before calling this.
            if (updatable == null)
                return null;

            return GetUniqueKey(updatable.Name, updatable.Version);
        }

        public string UniqueKey
        {
            // Rebuilt from the current Name and Version on every read, so changing either after
            // Add no longer matches the key MapUIUpdatable stored.
            get { return GetUniqueKey(Name, Version); }
        }

        private string _installedVersion = "";
        public string InstalledVersion
        {
            get { return _installedVersion; }
            set
            {
                // Assigning the same version skips both the comparison and the notification.
                if (value != _installedVersion)
                {
                    _installedVersion = value;
                    // Compares the offered Version against the installed value: 0 maps to Have, -1
                    // to Older and 1 to New.
                    var compared = UpdatableVersion.Compare(Version, value);
                    switch (compared)
                    {
                        case 0:
                            this.CurrentState = UpdatableState.Have;
                            break;
                        case -1:
                            this.CurrentState = UpdatableState.Older;
                            break;
                        case 1:
                            this.CurrentState = UpdatableState.New;
                            break;
                        // Any other result leaves CurrentState unchanged, but InstalledVersion
                        // still notifies.
                        default: // never should do, internal error of version comparison (integer value invalid)
                            break;
                    }
                    NotifyPropertyChanged("InstalledVersion");
                }
            }
        }

        public string InstallationDirectory { get; set; }

        public IUpdateDescription Description { get; set; }

        public string ImagePath { get; set; }

        public bool Downloaded
        {
            get { return _downloaded; }
            set
            {
                if (value != _downloaded)
                {
                    _downloaded = value;
                    // Marking as downloaded fills the progress to TotalBytes.
                    if (_downloaded)
                        this.TotalBytesDownloaded = _totalBytes;

                    NotifyPropertyChanged("Downloaded");
                }
                // Runs even when the value is unchanged, so assigning false always resets the
                // progress to 0.
                if (!value)
                    this.TotalBytesDownloaded = 0;
            }
        }

        public long TotalBytes
        {
            get { return _totalBytes; }
            set
            {
                if (value != _totalBytes)
                {
                    _totalBytes = value;
                    NotifyPropertyChanged("TotalBytes");
                }
            }
        }

        public long TotalBytesDownloaded
        {
            get { return _totalBytesDownloaded; }
            set
            {
                if (value != _totalBytesDownloaded)
                {
                    _totalBytesDownloaded = value;
                    NotifyPropertyChanged("TotalBytesDownloaded");
                }
            }
        }

        internal IProgressWatch CreateProgressWatch()
        {
            // Each watch is bound to this instance and adds reported bytes to its progress.
            return new MyProgressWatch(this);
        }
        private class MyProgressWatch : IProgressWatch
        {
            private UIUpdatable parent;
            internal MyProgressWatch(UIUpdatable parent)
            {
                this.parent = parent;
            }
            #region IProgressWatch Members

            public void SetBytesDownloaded(long bytecount)
            {
                if (parent != null)
                {
                    // Counts are added, so callers report increments: reports of 100 and then 250
                    // raise TotalBytesDownloaded by 350. Assigning through the property raises the
                    // change notification.
                    parent.TotalBytesDownloaded = parent.TotalBytesDownloaded + bytecount;
                }
            }
            #endregion
        }

        public UpdatableState CurrentState
        {
            get { return _currentState; }
            set
            {
                var val = value;
                // While the current state is Except or above, values from Have up to but not
                // including Except are shifted by the Except offset; None, Older and values from
                // Except upward are stored as given.
                if (value >= UpdatableState.Have && value < UpdatableState.Except && _currentState >= UpdatableState.Except)
                    // modify UpdatableState.Have, UpdatableState.New to UpdatableState.ExceptHave and UpdatableState.ExceptNew
                    val = UpdatableState.Except + (int)value;

                // IsUpdatePossible depends on the state, so both notifications are raised
                // together.
                if (val != _currentState)
                {
                    _currentState = val;
                    NotifyPropertyChanged("CurrentState");
                    NotifyPropertyChanged("IsUpdatePossible");
                }
            }
        }

        public bool IsUpdatePossible
        {
            // Only plain New counts; the shifted Except states never allow an update.
            get { return _currentState == UpdatableState.New; }
        }

        public bool IsMarkedForUpdate
        {
            get { return _isMarkedForUpdate; }
            set
            {
                if (value != _isMarkedForUpdate)
                {
                    _isMarkedForUpdate = value;
                    NotifyPropertyChanged("IsMarkedForUpdate");
                }
            }
        }

        public static bool HasUpdatableState(UpdatableState state)
        {
            // Only plain Have and New qualify; Older, None and the shifted Except states return
            // false.
            return state == UpdatableState.Have ||
                   state == UpdatableState.New;
        }

        /// <summary>
        /// Gets or sets the installation info of this IUpdatable (or null).
        /// </summary>
        public Installation Installation
        {
            get { return _installation; }
            set
            {
                // The value is stored even when null, and a null leaves state, version and
                // directory untouched.
                _installation = value;

                if (value != null)
                {
                    if (!value.Deleted)
                    {
                        // Except is set before InstalledVersion, so the state that the version
                        // comparison produces next gets shifted into the Except range by the
                        // CurrentState setter.
                        if (_updatable != null && _updatable.Rules != null && !_updatable.Rules.RulesChecked(value))
                        {
                            this.CurrentState = UpdatableState.Except;
                        }
                        this.InstalledVersion = value.Version; // triggers also a notification
                        // Multiple folders are joined one per line; no folder list gives an empty
                        // string.
                        this.InstallationDirectory = value.InstallationFolders == null ? "" : String.Join("\r\n", value.InstallationFolders);
                    }
                    else
                    {
                        // State goes to None first; if clearing InstalledVersion changes it, the
                        // version comparison reruns against an empty string.
                        this.CurrentState = UpdatableState.None;
                        this.InstalledVersion = String.Empty;
                        this.InstallationDirectory = String.Empty;
                    }
                }
            }
        }

        public string ExpandsName { get; set; }
    }

    /// <summary>
    /// A map from dynamically collection of sets UIUpdatable
    /// </summary>
    public class MapUIUpdatable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MapUIUpdatable"/> class.
        /// </summary>
        public MapUIUpdatable() { }

        /// <summary>
        /// Keyed by UniqueKey, holding one instance per name and version.
        /// </summary>
        private Dictionary<string, UIUpdatable> _mapUnique = new Dictionary<string, UIUpdatable>();

        /// <summary>
        /// Groups every added instance by Name, across all of its versions.
        /// </summary>
        private Dictionary<string, List<UIUpdatable>> _mapName = new Dictionary<string, List<UIUpdatable>>();

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            _mapUnique.Clear();
            _mapName.Clear();
        }

        /// <summary>
        /// Finds an instance of UIUpdatable from IUpdatable.
        /// </summary>
        /// <param name="updatable">The updatable.</param>
        /// <returns>Returns an existing instance of UIUpdatable with the same name and version if found; null otherwise</returns>
        internal UIUpdatable Find(IUpdatable updatable)
        {
            UIUpdatable value;
            // A null updatable or an unknown key returns null.
            if (updatable != null && _mapUnique.TryGetValue(UIUpdatable.GetUniqueKey(updatable), out value))
                return value;
            else
                return null;
        }

        /// <summary>
        /// Adds the specified instance to this map.
        /// </summary>
        /// <param name="uiupdatable">The uiupdatable.</param>
        public void Add(UIUpdatable uiupdatable)
        {
            // Null and duplicate keys are ignored, so the first instance added for a name and
            // version stays in both maps.
            if (uiupdatable != null && !_mapUnique.ContainsKey(uiupdatable.UniqueKey))
            {
                _mapUnique.Add(uiupdatable.UniqueKey, uiupdatable);
                List<UIUpdatable> list;
                // Creates the list for a name the first time that name is added.
                if (!_mapName.TryGetValue(uiupdatable.Name, out list))
                    _mapName.Add(uiupdatable.Name, list = new List<UIUpdatable>());
                list.Add(uiupdatable);
            }
        }

        /// <summary>
        /// Finds all matching instances of UIUpdatable from the specified unique name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>Returns a readonly collection of UIUpdatable</returns>
        public System.Collections.Generic.IList<UIUpdatable> FindAll(string name)
        {
            List<UIUpdatable> list;
            if (_mapName.TryGetValue(name, out list))
                return list.AsReadOnly();
            else
                return new List<UIUpdatable>().AsReadOnly();
        }
    }
}
