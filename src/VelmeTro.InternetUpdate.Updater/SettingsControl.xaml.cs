/*
 * Lets the user pick and store a custom update URL from a list held in a MyUrls object, and shows
 * cache details with a button to clear the cache. The constructor loads the stored URLs through
 * Configurations and makes _myUrls the DataContext. It then passes every later change of
 * _myUrls.Url to the window settings, using OriginalUrl when the selection is empty. Typing,
 * pasting or dropping a file into the URL box sets a pending-edit flag and marks the list dirty.
 * Return, or focus loss while an edit is pending, commits the box text through SelectUrl. Saving
 * writes the selection and list, then clears the dirty flag.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using TELNELIN.UI.Core.Controls;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : LMSUserControl
    {
        #region -------- members ---------
        /// <summary>
        /// Set by typing, a text paste or a file drop, and cleared on commit; focus loss commits
        /// the box text only while this is set.
        /// </summary>
        private bool _isTextBoxUrlChanging;
        private MyUrls _myUrls = new MyUrls();
        private CacheInfo _cacheInfo = new CacheInfo();
        /// <summary>
        /// Holds the URL last read from or written to configuration.
        /// </summary>
        private Url _lastSavedMyUrl = Url.Empty;
        /// <summary>
        /// Filled lazily by OriginalUrl from Configurations.DefaultUrl, or by the deprecated
        /// handler with the settings URL seen before switching to the default.
        /// </summary>
        private Url _originalUrl = Url.Empty;
        #endregion

        #region ----- public methods ---------

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsControl"/> class.
        /// </summary>
        public SettingsControl()
        {
            InitializeComponent();

            // handle Paste into the url edit field
            DataObject.AddPastingHandler(textBoxUrl, (o, e) =>
                {
                    // Only pastes that can supply Unicode text count as edits (auto-conversion
                    // allowed); other pastes change neither flag.
                    var isText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true);
                    if (!isText)
                        return;

                    _isTextBoxUrlChanging = true;
                    _myUrls.IsDirty = true;
                });

            // The Urls collection is passed to ReadMyUrls, and its return value becomes both the
            // current selection and the last saved URL.
            _lastSavedMyUrl = _myUrls.Url = Configurations.ReadMyUrls(_myUrls.Urls);
            // Cleared after loading so the URL just read counts as saved.
            _myUrls.IsDirty = false;

            // The checkbox starts checked only when a non-empty custom URL was read.
            this.chkMyUrl.IsChecked = !_myUrls.Url.IsEmpty;

            DataContext = _myUrls;
            // Subscribed after the initial load, so reading configuration does not push a URL into
            // the window settings.
            _myUrls.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != "Url")
                        return;

                    // Runs only when settings are available; an empty selection maps to
                    // OriginalUrl, so clearing the custom URL restores the fallback.
                    var settings = UpdaterMainWindow.GetSettings(this);
                    if (settings != null)
                        settings.Url = _myUrls.Url.IsEmpty ? OriginalUrl : _myUrls.Url;
                };

            this.panelCacheInfo.DataContext = _cacheInfo;
        }

        internal CacheInfo CacheInfo
        {
            get { return _cacheInfo; }
        }

        private void ButtonClearCache_Click(object sender, RoutedEventArgs e)
        {
            // After the cache is cleared, Update refreshes the panel bound to _cacheInfo.
            Runtime.ClearCache(null);
            _cacheInfo.Update();
        }

        private void deprecated_ButtonDefaultUrl_Click(object sender, RoutedEventArgs e)
        {
            var settings = UpdaterMainWindow.GetSettings(this);
            if (settings != null)
            {
                // Only the first URL seen is kept, so OriginalUrl later returns it instead of the
                // default.
                if (_originalUrl.IsEmpty)
                    _originalUrl = settings.Url;
                settings.Url = Configurations.DefaultUrl;
            }
        }

        private Url OriginalUrl
        {
            get
            {
                if (_originalUrl.IsEmpty)
                    _originalUrl = Configurations.DefaultUrl;
                return _originalUrl;
            }
        }

        private void ButtonDefaultUrl_Click(object sender, RoutedEventArgs e)
        {
            // An empty selection is the case the constructor's handler maps to OriginalUrl.
            _myUrls.Url = Url.Empty;
        }

        private void ButtonSaveMyUrl_Click(object sender, RoutedEventArgs e)
        {
            Configurations.SaveMyUrls(_myUrls.Url, _myUrls.UrlsToArray());
            _lastSavedMyUrl = _myUrls.Url;
            // Recording the saved URL and clearing the dirty flag follow the write, so they match
            // what was stored.
            _myUrls.IsDirty = false;
        }

        private void ButtonRemoveUrl_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button's DataContext is the Url of its list row; any other context is
            // ignored.
            var button = sender as FrameworkElement;
            if (button != null)
            {
                var url = button.DataContext as Url;
                if (url != null)
                {
                    _myUrls.Urls.Remove(url);
                    // Removing the selected URL also clears the selection, sending settings back
                    // to OriginalUrl; an empty entry never clears it.
                    if (!url.IsEmpty && url == _myUrls.Url)
                        _myUrls.Url = Url.Empty;
                }
            }
        }
        private void textBoxUrl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Without a pending edit, moving focus away does not reselect the URL.
            if (_isTextBoxUrlChanging)
            {
                _isTextBoxUrlChanging = false;
                _myUrls.SelectUrl(this.textBoxUrl.Text);
            }
        }

        private void textBoxUrl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                _isTextBoxUrlChanging = false;
                _myUrls.SelectUrl(this.textBoxUrl.Text);
            }
            else if (e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Tab && (e.Key < Key.LeftShift || e.Key > Key.RightCtrl))
            {
                _isTextBoxUrlChanging = true;
                _myUrls.IsDirty = true;
            }
        }

        private void SetUrlText(string text)
        {
            this.textBoxUrl.Text = text;
            // Text set in code is treated like a user edit, so the next focus loss commits it.
            _isTextBoxUrlChanging = true;
            _myUrls.IsDirty = true;
        }

        private static string ConvertLocalFileNameToUrl(string localFilename)
        {
            return "file:///" + System.Uri.EscapeUriString(localFilename.Replace(System.IO.Path.DirectorySeparatorChar, '/'));
        }

        private void textBoxUrl_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var strings = e.Data.GetData(DataFormats.FileDrop, /* autoConvert */ true) as string[];
                // Only the first dropped file is used; drops with no file list do nothing.
                if (strings != null && strings.Length > 0)
                    SetUrlText(ConvertLocalFileNameToUrl(strings[0]));
            }
        }
        #endregion
    }
}
