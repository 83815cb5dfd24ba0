/*
 * Parses and rebuilds the updater's command line. Flags starting with '/' or '-' and KEY=VALUE
 * pairs go into a key-value map, except UPDATE and PRESEL, which may repeat and go into their own
 * lists; any other argument is taken as the url. ToArgs turns the state back into KEY=VALUE
 * strings, and Clone round-trips through ToArgs and the parsing constructor. The static factories
 * build argument sets for launching an updater, such as a self-update.
 */
using System;
using System.Collections.Generic;
using VelmeTro.InternetUpdate.RuntimeBase;

namespace VelmeTro.InternetUpdate.Updater
{
    class UpdaterArgs
    {
        #region PUBLIC_PROPERTIES
        private const string LANGUAGE = "LANGUAGE";
        private const string SELFUPDATE = "SELFUPDATE";

        // Main args for new updater
        private const string URL = "URL";
        private const string UPDATE = "UPDATE";
        private const string PRESEL = "PRESEL";
        private const string AUTOMATIC = "AUTOMATIC";
        private const string ELEVATED = "ELEVATED";
        #endregion


        /// <summary>
        /// Keys are stored in upper case. A flag counts as set when its key is present with any
        /// value other than "0".
        /// </summary>
        Dictionary<string, string> _keyValues = new Dictionary<string, string>();
        // There can be multiple update requests. Key "UPDATE" if single request, add strings if multiple
        List<string> _wantedUpdates = new List<string>();
        // There can be multiple presel requests. Key "PRESEL" if single request, add strings if multiple
        List<string> _preselUpdates = new List<string>();
        /// <summary>
        /// Static, so every instance shares it. Parse sets it when LANGUAGE appears, and the
        /// url-based factories use it as the default language.
        /// </summary>
        private static string _language;
        // Args:
        // <Url>                                     - an argument that does not start with '/' or '-' and contains no '='

        // UPDATE=<UpdatableName>                    - an updatable to be updated
        // PRESEL=<UpdatableName>                    - an updatable to be pre-selected
        // /SELFUPDATE                               - specifies, that the updater performs a selfupdate of its updatable

        // /AUTOMATIC                                - updating will be done automatically without user-input if possible
        //                                           - another shorter syntax is '-AUTO', '/AUTO'

        // LANGUAGE=<Language>                       - updater will try to change its translation language

        // /ELEVATED                                 - updater runs at elevated admin rights (mainly internal)


        #region CONSTRUCTOR
        public UpdaterArgs() { }

        public UpdaterArgs(string[] args)
        {
            this.Parse(args);

            // Only the first configured url is used, and only when the arguments gave none.
            if (this.Url == null || Url.IsEmpty)
            {
                // add configured url to args if not yet set and configuration is found
                Url[] configuredUrls = Configurations.Urls;
                if (configuredUrls != null && configuredUrls.Length > 0)
                {
                    _keyValues[URL] = configuredUrls[0].Value;
                }
            }
        }
        public UpdaterArgs Clone()
        {
            // A copy by round trip. For example, an UPDATE name held in both the map and the list
            // comes back once, as a list entry only.
            return new UpdaterArgs(ToArgs());
        }
        #endregion // CONSTRUCTOR


        #region PUBLIC STATIC INIT
        /// <summary>
        /// Create args with url only.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static UpdaterArgs CreateArgs(string url)
        {
            UpdaterArgs args = new UpdaterArgs();
            // Only the url is set here. LANGUAGE is taken from the static _language when one was
            // parsed earlier.
            args._keyValues[URL] = url;

            FinalizeLanguage(args, _language);

            return args;
        }

        public static UpdaterArgs CreateArgs(string url, string[] preselUpdates)
        {
            UpdaterArgs args = new UpdaterArgs();
            args._keyValues[URL] = url;

            if (preselUpdates != null && preselUpdates.Length > 0)
            {
                // The first name is also stored under PRESEL in the map, so ToArgs writes it from
                // there and skips it in the list loop.
                args._keyValues[PRESEL] = preselUpdates[0];
                args._preselUpdates = new List<string>(preselUpdates);
            }

            FinalizeLanguage(args, _language);

            return args;
        }

        public static UpdaterArgs CreateSelfUpdateArgs(Url url, string updatableNameForSelfUpdate)
        {
            UpdaterArgs args = new UpdaterArgs();
            args._keyValues[URL] = url.Value;
            // Self-update also forces automatic mode. The updatable name goes into both the map
            // and the wanted list.
            args._keyValues[SELFUPDATE] = "1";
            args._keyValues[AUTOMATIC] = "1";
            args._keyValues[UPDATE] = updatableNameForSelfUpdate;
            args._wantedUpdates.Add(updatableNameForSelfUpdate);

            FinalizeLanguage(args, _language);

            return args;
        }

        public static UpdaterArgs CreateUpdateArgs(string updatableName)
        {
            return CreateUpdateArgs(updatableName, null);
        }

        public static UpdaterArgs CreateUpdateArgs(string updatableName, string preferredLanguage)
        {
            UpdaterArgs args = new UpdaterArgs();
            args._keyValues[UPDATE] = updatableName;
            args._wantedUpdates.Add(updatableName);

            FinalizeLanguage(args, preferredLanguage);

            return args;
        }

        private static void FinalizeLanguage(UpdaterArgs args, string language)
        {
            if (args != null)
            {
                // A blank or whitespace-only language is ignored and leaves no LANGUAGE entry. The
                // static _language is not changed here.
                if (!string.IsNullOrWhiteSpace(language))
                {
                    args._keyValues[LANGUAGE] = language;
                }
            }
        }
        #endregion // PUBLIC STATIC INIT



        #region PUBLIC_GETTER
        public Url Url
        {
            get
            {
                if (!_keyValues.ContainsKey(URL)) return null;

                // A new Url is built on each read. Returns null when no url argument, key or
                // configured url was given.
                return new Url(_keyValues[URL]);
            }
        }

        public string[] WantedUpdates
        {
            get
            {
                // Returns a copy, so callers cannot change the list.
                return _wantedUpdates.ToArray();
            }
        }

        public string[] PreSelectedUpdates
        {
            get
            {
                return _preselUpdates.ToArray();
            }
        }

        private bool IsTrue(string key)
        {
            // Example: "/AUTO" stores "1", so Automatic is true; "AUTOMATIC=0" on the command line
            // stores "0", so it is false.
            return _keyValues.ContainsKey(key) && _keyValues[key] != @"0";
        }
        public bool SelfUpdate
        {
            get
            {
                return IsTrue(SELFUPDATE);
            }
        }

        public bool Automatic
        {
            get
            {
                return IsTrue(AUTOMATIC);
            }
        }

        public bool Elevated
        {
            get
            {
                return IsTrue(ELEVATED);
            }
        }

        public string Language
        {
            get
            {
                return _language;
            }
        }
        #endregion // PUBLIC_GETTER


        public string[] ToArgs()
        {
            List<string> argl = new List<string>();
            // Map entries come out as KEY=VALUE in dictionary order. Parsing them back puts each
            // into the map again, except UPDATE and PRESEL, which go to the lists.
            foreach (string key in _keyValues.Keys)
            {
                argl.Add(key + '=' + _keyValues[key]);
            }

            if (_wantedUpdates.Count > 0)
            {
                string key = string.Empty;
                // Values equal to the map's UPDATE entry are skipped because that entry was
                // already written above. Empty names are dropped.
                _keyValues.TryGetValue(UPDATE, out key);
                foreach (string val in _wantedUpdates)
                {
                    if (val != null && val.Length > 0 && val != key)
                    {
                        argl.Add(UPDATE + '=' + val);
                    }
                }
            }

            if (_preselUpdates.Count > 0)
            {
                string key = string.Empty;
                // Same rule for PRESEL, checked against the map's PRESEL entry.
                _keyValues.TryGetValue(PRESEL, out key);
                foreach (string val in _preselUpdates)
                {
                    if (val != null && val.Length > 0 && val != key)
                    {
                        argl.Add(PRESEL + '=' + val);
                    }
                }
            }
            return argl.ToArray();
        }

        private void Parse(string[] args)
        {
            foreach (string arg in args)
            {
                int equalsPos;
                // Only the first character is tested for '/' or '-'. Flags match by prefix after
                // upper-casing, so "-auto", "/AUTOMATIC" and "/selfupdate" all count.
                if (arg.Length > 0 && arg.IndexOfAny("/-".ToCharArray(), 0, 1) == 0)
                {
                    string flag = arg.Substring(1).ToUpper().Trim();
                    if (flag.StartsWith(@"AUTO"))
                    {
                        this._keyValues[UpdaterArgs.AUTOMATIC] = "1";
                    }
                    else if (flag.StartsWith("SELF"))
                    {
                        this._keyValues[UpdaterArgs.SELFUPDATE] = "1";
                    }
                    else if (flag.StartsWith("ELEVAT"))
                    {
                        this._keyValues[UpdaterArgs.ELEVATED] = "1";
                    }
                    else
                    {
                        // An unknown flag is reported, and parsing continues.
                        Runtime.ExceptionCollector.Add(new Exception("unrecognized command line arg: \"" + arg + "\""));
                    }
                }
                else if ((equalsPos = arg.IndexOf('=')) >= 0)
                {
                    // The key is upper-cased and both sides are trimmed: "update = Foo" gives key
                    // "UPDATE" and value "Foo". Only the first '=' splits, so values may contain
                    // more.
                    String key = arg.Substring(0, equalsPos).ToUpper().Trim();
                    String val = arg.Substring(equalsPos + 1).Trim();

                    if (key == UPDATE)
                    {
                        _wantedUpdates.Add(val);
                    }
                    else if (key == PRESEL)
                    {
                        _preselUpdates.Add(val);
                    }
                    else
                    {
                        // A repeated key keeps its last value.
                        _keyValues[key] = val;

                        if (key == LANGUAGE)
                        {
                            _language = val;
                        }
                    }
                }
                else
                {
                    // Anything else is the url; a later such argument replaces an earlier one.
                    this._keyValues[URL] = arg;
                }
            }
        }
    }
}
