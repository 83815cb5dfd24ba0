/*
 * Downloads an XML update manifest, checks its root element and format version, and walks its
 * element tree into updatables, installable files, rules, descriptions and cautions. One
 * ParseContext is shared by the root document and every document it includes. Its stacks hold the
 * enclosing updatable, install definition and group: each is pushed when an element opens and
 * popped after its children, and its History keeps a url from being loaded twice. Include elements
 * recurse by constructing further Documents on the same context. An exception while loading or
 * parsing a document goes to Runtime.ExceptionCollector and is not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    internal class Document : DownloadableFile
    {
        /// <summary>
        /// Taken from the shared ParseContext, so the root and all included documents fill the same
        /// instance.
        /// </summary>
        private Updatables updatables;
        public Url DocumentUrl
        {
            get
            {
                return this.url;
            }
        }

       
        internal Document( Url url, LocalFiles localFiles, IUpdateObserver observer)
            :this( url, localFiles, observer, null)
        {
        }

        /// <summary>
        /// Starts a fresh parse with new Updatables, History and stacks. The documents list, when
        /// given, receives this document and every included one.
        /// </summary>
        internal Document(Url url, LocalFiles localFiles, IUpdateObserver observer, List<Document> documents)
            : this(url, localFiles, null, new ParseContext(new Updatables(), observer, documents), null)
        {
        }

        /// <summary>
        /// Only the include branch in Parse passes a parent BaseUrl. The BaseUrl built from this
        /// document's url then nests its name under the parent's when the parent's address is a
        /// prefix of it. Construction downloads and parses at once.
        /// </summary>
        private Document(Url url, LocalFiles localFiles, BaseUrl baseUrl, ParseContext parseContext, IFileChecker fileCheckerDocument)
            : base(url, localFiles, new BaseUrl(baseUrl, Tools.BaseUrl(url), null), fileCheckerDocument)
        {
            this.updatables = parseContext.Updatables;
            if (baseUrl == null) parseContext.History.Add(url); // the first manifest, so an include cycle stops at it
            this.DownloadDocument(parseContext);
        }
        public Updatables Updatables
        {
            get { return this.updatables; }
        }

       

        private void DownloadDocument(Document.ParseContext context)
        {
            try
            {
                // Registered before the download, so the list also holds documents whose download
                // or parse fails.
                if( context != null) context.AddDocument( this);
                this.Download(context.Observer);
                if (this.IsDownloaded)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(this.LocalFileName);
                    // The root must be named "updates". A file that is not well-formed XML throws
                    // from Load and ends up in the collector below.
                    if (xmlDocument.DocumentElement == null || xmlDocument.DocumentElement.Name != @"updates")
                    {
                        throw new DocumentException("invalid xml document " + this.DocumentUrl);
                    }

                    // A missing version attribute counts as "1.0". Only 0.8, 1.0 and 1.1 are
                    // accepted.
                    string versionString = XmlTools.GetAttribute(xmlDocument.DocumentElement, "version", "1.0");
                    switch (versionString)
                    {
                        case "0.8":
                        case "1.0":
                        case "1.1":
                            break;

                        default:
                            throw new DocumentException("invalid file format version " + versionString + " in " + this.DocumentUrl);
                    }
                    // The whole child list is passed, so the "updates" root itself goes through
                    // Parse(XmlElement). It matches no branch there, but install attributes on it
                    // still apply to everything below.
                    this.Parse(xmlDocument.ChildNodes, context);
                }
            }
            catch (Exception ex)
            {
                // Catching here ends only this document. An included document that fails does not
                // stop its parent, because each Document catches in its own DownloadDocument.
                Runtime.ExceptionCollector.Add(ex);
            }

        }

        private void Parse(XmlNodeList nodes, Document.ParseContext context)
        {
            if (nodes != null)
            {
                foreach (object obj in nodes)
                {
                    // Text, comment and declaration nodes become null and are skipped by
                    // Parse(XmlElement).
                    XmlElement element = obj as XmlElement;
                    this.Parse(element, context);
                }
            }
        }

        private bool TryParseDescription(XmlElement element, Document.ParseContext context)
        {
            if (element != null && element.Name == @"description")
            {
                // The type defaults to "plain-text" and is compared in lower case. Any other type
                // still returns true, consuming the element, but sets no description.
                if (XmlTools.GetAttribute(element, "type", "plain-text").ToLower() == "plain-text")
                {
                    // InnerText includes the text of child elements. After CRLF becomes LF and the
                    // ends are trimmed, the text is split into one string per line.
                    string[] lines = element.InnerText.Replace("\r\n", "\n").Trim().Split("\n".ToCharArray());
                    bool imageFound = false;
                    if (element.HasChildNodes)
                    {
                        foreach (XmlNode childNode in element.ChildNodes)
                        {
                            XmlElement childElement = childNode as XmlElement;
                            if (childElement != null)
                            {
                                // Only the first child that is an "image-file" element with a name
                                // attribute is used. The empty install type means it is never a
                                // deletable file.
                                IDownloadableFile descriptionImageFile = TryParseFile("image-file", childElement, "");
                                if (descriptionImageFile != null)
                                {
                                    context.SetDescription(new EmbeddedUpdateDescriptionPlainTextWithImage(lines, descriptionImageFile));
                                    imageFound = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!imageFound) // context.SetDescription(...) was not called in loop above
                    {
                        context.SetDescription(new EmbeddedUpdateDescriptionPlainText(lines));
                    }
                }
                return true;
            }
            return false;
        }

        private static bool TryParseDetector(XmlElement element, Document.ParseContext context)
        {
            if (element != null && element.Name == @"detect-file")
            {
                IFileChecker fileChecker = null;
                // A key attribute attaches a hash checker to the detected file.
                if (element.HasAttribute(@"key"))
                {
                    string key = element.Attributes[@"key"].Value;
                    fileChecker = new FileHashChecker(key);
                }
                // With updatable-name the element stands alone and adds its own
                // DetectInstalledFile, its version defaulting to "*". Without it, the file belongs
                // to the enclosing detect-updatable.
                if (element.HasAttribute(@"updatable-name"))
                {
                    context.Updatables.Add(
                        new DetectInstalledFile(XmlTools.GetAttribute(element, @"name"), XmlTools.GetAttribute(element, @"updatable-name"), 
                                                XmlTools.GetAttribute(element, @"version", @"*"), fileChecker));
                    return true;
                }
                else if (context.CurrentUpdatable is DetectUpdatable)
                {
                    DetectUpdatable du = context.CurrentUpdatable as DetectUpdatable;
                    du.DetectInstalledFiles.Add(XmlTools.GetAttribute(element, @"name"), fileChecker);
                    return true;
                }
            }
            // Also reached for a detect-file without updatable-name outside a detect-updatable.
            // The caller then tries the remaining parsers, none of which match it.
            return false;
        }

        /// <summary>
        /// Recursive. An update-rules element collects the results of each child into separate
        /// update and expansion sets, while a single update-rule turns its attributes into one set.
        /// Both outputs are ref so the caller can tell which kind was found; each stays as passed
        /// when nothing of that kind turns up.
        /// </summary>
        private static void TryParseUpdateRules(XmlElement element, Document.ParseContext context, ref IUpdateRules updateRules, ref IUpdateRules expansionRules)
        {
            if (element != null && element.Name == @"update-rules")
            {
                UpdateRules rules = new UpdateRules();
                UpdateRules expansions = new UpdateRules();

                foreach (object obj in element.ChildNodes)
                {
                    XmlElement xmlElement = obj as XmlElement;
                    IUpdateRules childRule = null;
                    IUpdateRules childExpansionRule = null;
                    Document.TryParseUpdateRules(xmlElement, context, ref childRule, ref childExpansionRule);
                    if (childExpansionRule != null)
                    {
                        expansions.Add(childExpansionRule);
                        // Re-fused after every add, so when the loop ends each output holds the
                        // fusion of all children of its kind.
                        expansionRules = expansions.Fusion;
                    }
                    if (childRule != null)
                    {
                        rules.Add(childRule);
                        updateRules = rules.Fusion;
                    }
                }

            }
            else
            {
                // Any other element leaves both outputs untouched.
                if (element == null || element.Name != @"update-rule") return;
                UpdateRules rules = new UpdateRules();
                if (element.HasAttribute(@"min-version"))
                {
                    // Each attribute present adds one rule, in the order min-version, max-version,
                    // version, expands.
                    rules.Add( new UpdateRuleMinVersionRequired(XmlTools.GetAttribute(element, @"min-version")));
                }
                if (element.HasAttribute(@"max-version"))
                {
                    rules.Add(new UpdateRuleMaxVersionRequired(XmlTools.GetAttribute(element, @"max-version")));
                }
                if (element.HasAttribute(@"version"))
                {
                    rules.Add(new UpdateRuleVersionRequired(XmlTools.GetAttribute(element, @"version")));
                }
                if (element.HasAttribute(@"expands"))
                {
                    rules.Add(new ExpansionUpdateRule(XmlTools.GetAttribute(element, @"expands")));
                }
                // When ExpandsName is set, all rules of this element, its version limits included,
                // go to the expansion output; otherwise they go to the update output.
                if (null != rules.ExpandsName)
                {
                    expansionRules = rules.Fusion;
                }
                else
                {
                    updateRules = rules.Fusion;
                }
            }
        }


        private static bool TryParseUpdateCautions( XmlElement element, Document.ParseContext context)
        {
            // Returns true whenever a caution was parsed, even if SetCautions ignores it because
            // the current updatable is not an Updatable.
            IUpdateCautions updateCaution = TryParseUpdateCautions(element);
            if (updateCaution != null)
            {
                context.SetCautions(updateCaution);
                return true;
            }
            return false;
        }

        private static IUpdateCautions TryParseUpdateCautions(XmlElement element)
        {

            if (element != null && element.Name == @"caution")
            {
                string names = XmlTools.GetAttribute(element, @"names");
                // "names" takes precedence, with "name" as the fallback. Example:
                // names="a.exe||b.exe" gives two process names, because empty entries are dropped.
                if (string.IsNullOrEmpty(names)) names = XmlTools.GetAttribute(element, @"name");

                if (!string.IsNullOrEmpty(names))
                {
                    return new UpdateCautionsRunningProcesses(names.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                }
            }
            
            return null;
        }

        /// <summary>
        /// Any element may carry these attributes. When at least one is present, a new InstallDef
        /// built from the current one is returned, and Parse pushes it for the element and its
        /// descendants.
        /// </summary>
        private static InstallDef TryParseInstallDef(XmlElement element, Document.ParseContext context)
        {
            if (element != null)
            {
                string install_type = XmlTools.GetAttribute(element, "install-type");
                string install_args = XmlTools.GetAttribute(element, "install-args");
                string target_directory = XmlTools.GetAttribute(element, "install-folder");
                string sandbox_directories = XmlTools.GetAttribute(element, "sandbox-folders");

                LocalFiles.SandBox sandBox = null;

                if (target_directory != null)
                {
                    target_directory = RuntimeTools.ResolvePath(target_directory);
                }

                if (sandbox_directories != null)
                {
                    // Sandbox folders are split on '|' with empty entries dropped, then resolved.
                    sandBox = new LocalFiles.SandBox(RuntimeTools.ResolvePaths(sandbox_directories.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)));
                }
               
                if (install_type != null || install_args != null ||
                    target_directory != null || sandBox != null)
                {
                    InstallDef installDef = new InstallDef(context.CurrentInstallDef);
                    installDef.InstallType = install_type;
                    // Unlike sandbox folders, argument splitting keeps empty entries: "a||b" gives
                    // three arguments, the middle one empty. An absent attribute sets its property
                    // to null.
                    installDef.InstallArgs = (install_args != null) ? install_args.Split("|".ToCharArray()) : null;
                    installDef.TargetDirectory = target_directory;
                    installDef.SandBox = sandBox;

                    return installDef;
                }
            }
            return null;
        }

        /// <summary>
        /// The caller must pass a non-null element. The file url is the name attribute appended to
        /// this document's base url. An install type of "delete" yields a DeletableDownloadableFile
        /// with no checker or file info.
        /// </summary>
        private IDownloadableFile TryParseFile(string fileTag, XmlElement element, string installType)
        {
            if (element.Name == fileTag && element.HasAttribute(@"name"))
            {
                Url fileUrl = this.baseUrl.Combine(element.Attributes[@"name"].Value);
                
                MyFileInfo fileInfo = MyFileInfo.TryCreate(element); // May be null

                IFileChecker fileChecker = null;
                if (element.HasAttribute(@"key"))
                {
                    string key = element.Attributes[@"key"].Value;
                    fileChecker = new FileHashChecker(key);
                }

                if (installType != "delete")
                {
                    return new DownloadableFile(fileUrl, this.localFiles, baseUrl, fileChecker) { FileInfo = fileInfo };
                }
                else
                {
                    return new DeletableDownloadableFile(fileUrl, this.localFiles, baseUrl);
                }
            }
            return null;
        }


        /// <summary>
        /// False for null, empty, or a value whose first character is '0', 'f', 'F', 'n' or 'N';
        /// anything else is true. Example: "No" is false, while "yes" and "2" are true.
        /// </summary>
        private static bool ParseBool(string attributeValue)
        {
            return attributeValue != null
                && attributeValue.Length > 0
                && attributeValue[0] != '0'
                && attributeValue[0] != 'f'
                && attributeValue[0] != 'F'
                && attributeValue[0] != 'n'
                && attributeValue[0] != 'N';
        }



        /// <summary>
        /// Order matters. Install attributes are read first so they also cover the element itself;
        /// then one branch runs for the element, then its children are parsed, then everything
        /// pushed here is popped.
        /// </summary>
        private void Parse(XmlElement element, Document.ParseContext context)
        {
            if (element == null) return;

            IUpdatable newUpdatable = null;
            InstallDef newInstallDef = TryParseInstallDef(element, context);
            if (newInstallDef != null)
            {
                context.PushInstallDef(newInstallDef);
            }
            IDownloadableFile downloadableFile;
            IUpdateGroup newGroup = null;

            if ((downloadableFile = TryParseFile( "file", element, context.CurrentInstallType)) != null)
            {
                // Null when the current updatable is a DetectUpdatable, so files there are
                // dropped. Files outside any updatable element go to the "artifacts" placeholder
                // seeded in ParseContext.
                if (context.CurrentInstallables != null)
                {
                    context.CurrentInstallables.Add(new InstallableFile(downloadableFile,context.CurrentInstallDef));
                }
            }
            else if (element.Name == @"include" && element.HasAttribute(@"name"))
            {
                if (context.History != null)
                {
                    Url url = this.baseUrl.Combine(element.Attributes[@"name"].Value);
                    // The check and the Add happen before recursing, so an include cycle or a
                    // repeated include loads each url once. The included document shares this
                    // context, so its elements land inside whatever updatable, group and install
                    // definition are open here.
                    if (!context.History.Contains(url))
                    {
                        context.History.Add(url);
                        IFileChecker fileChecker = null;
                        if (element.HasAttribute(@"key"))
                        {
                            string key = element.Attributes[@"key"].Value;
                            fileChecker = new FileHashChecker(key);
                        }
                        new Document(url, localFiles, baseUrl, context, fileChecker); // Recursion
                    }
                }
            }
            else if (element.Name == @"updatable")
            {
                // Group comes from the innermost open update-group, or is null outside any.
                newUpdatable = new Updatable
                {
                    Name = XmlTools.GetAttribute(element, @"name", @"anoymous"),
                    Version = XmlTools.GetAttribute(element, @"version", @"0.0"),
                    IsOptional = ParseBool(XmlTools.GetAttribute(element,@"optional")),
                    DisplayName = XmlTools.GetAttribute(element, @"display-name"),
                    Group = context.CurrentGroup
                };

                context.PushUpdatable(newUpdatable);
                context.Updatables.Add(newUpdatable);
            }
            else if (element.Name == @"detect-updatable")
            {

                newUpdatable = new DetectUpdatable
                {
                    Name = XmlTools.GetAttribute(element, @"name", @"anoymous"),
                    Version = XmlTools.GetAttribute(element, @"version", @"0.0"),
                    Folder = XmlTools.GetAttribute(element, @"folder")
                };

                context.PushUpdatable(newUpdatable);
                // What gets registered is the DetectUpdatable's DetectInstalledFiles collection,
                // not the DetectUpdatable itself. Child detect-file elements add to it through
                // TryParseDetector.
                context.Updatables.Add((newUpdatable as DetectUpdatable).DetectInstalledFiles);
            }
            else if (element.Name == @"update-group")
            {
                newGroup = new UpdateGroup(XmlTools.GetAttribute(element, @"name", @"anoymous"));
                // Updatables declared inside this element take this group.
                context.PushGroup(newGroup);
            }

            else if (!TryParseDescription(element, context))
                if (!TryParseDetector(element, context))
                    if (!TryParseUpdateCautions(element, context))
                    {
                        // Last resort: anything that is not a description, detect-file or caution
                        // is tried as a rule. Unrecognised elements fall through all of these, and
                        // only their children get parsed.
                        IUpdateRules updateRules = null;
                        IUpdateRules expansionRules = null;
                        TryParseUpdateRules(element, context, ref updateRules, ref expansionRules);
                        if (updateRules != null)
                        {
                            context.SetRules(updateRules);
                        }
                        if (expansionRules != null)
                        {
                            context.SetExpansionRules(expansionRules);
                        }
                    }

            if (element.Name != @"update-rules") // its rules are parsed together above
                Parse(element.ChildNodes, context); // Recursion

            if (newInstallDef != null)
            {
                context.PopInstallDef();
            }
            if (newUpdatable != null)
            {
                // Children must leave the stacks balanced. A mismatch throws; DownloadDocument
                // catches it, and the rest of that document is abandoned.
                if (context.CurrentUpdatable != newUpdatable)
                {
                    throw new Exception("Update Document XML Error inconsistent updatable");
                }
                context.PopUpdatable();
            }
            if (newGroup != null)
            {
                if (context.CurrentGroup != newGroup)
                {
                    throw new Exception("Update Document XML Error inconsistent group " + newGroup.GroupName);
                }
                context.PopGroup();
            }

        }
        /// <summary>
        /// Urls already loaded by the root document and its includes.
        /// </summary>
        private class History
        {
            private HashSet<Url> urls;
            public History()
            {
                this.urls = new HashSet<Url>();
            }

            public bool Contains(Url url)
            {
                return this.urls.Contains(url);
            }
            public void Add(Url url)
            {
                this.urls.Add(url);
            }
        }

        /// <summary>
        /// Parse state shared by one root document and all documents it includes.
        /// </summary>
        private class ParseContext
        {
            private History history;
            private Stack<IUpdatable> updatableStack;
            private Updatables updatables;
            private IUpdateObserver observer;
            private Stack<InstallDef> stackInstallDefs;
            private Stack<IUpdateGroup> stackGroups;
            private List<Document> documents;



            public ParseContext(Updatables updatables, IUpdateObserver observer, List<Document> documents)
            {
                this.history = new History();
                this.updatables = updatables;
                this.updatableStack = new Stack<IUpdatable>();
                // Seeds the stack so that CurrentUpdatable's Peek has an entry at the top level.
                // This placeholder is pushed but not added to Updatables here.
                this.PushUpdatable(new Updatable
                {
                    Name = "artifacts",
                    Version = "1.0"
                });
                this.observer = observer;
                this.stackInstallDefs = new Stack<InstallDef>();
                this.stackGroups = new Stack<IUpdateGroup>();
                this.documents = documents;
            }

            public Updatables Updatables
            {
                get { return this.updatables; }
            }

            public ICancelable Cancelable
            {
                get
                {
                    if (this.observer == null) return null;
                    return this.observer.Cancelable;
                }
            }
            public IUpdateObserver Observer
            {
                get
                {
                    return this.observer;
                }
            }

            public Document.History History
            {
                get
                {
                    return this.history;
                }
            }

            public void PushUpdatable(IUpdatable updatable)
            {
                this.updatableStack.Push(updatable);
            }
            public void PopUpdatable()
            {
                this.updatableStack.Pop();
            }

            public IUpdatable CurrentUpdatable
            {
                get
                {
                    return this.updatableStack.Peek();
                }
            }

            public Installables CurrentInstallables
            {
                get
                {
                    // Null unless the innermost updatable is an Updatable, e.g. inside a
                    // detect-updatable.
                    if (!(this.CurrentUpdatable is Updatable)) return null;
                    return (this.CurrentUpdatable as Updatable).Installables;
                }
            }

            public void SetRules(IUpdateRules rules)
            {
                // Silently ignored when the innermost updatable is not an Updatable; the same
                // holds for the other Set methods below.
                Updatable currentUpdatable = this.CurrentUpdatable as Updatable;
                if (currentUpdatable != null)
                {
                    currentUpdatable.Rules = rules;
                }
            }

            public void SetExpansionRules(IUpdateRules rules)
            {
                Updatable currentUpdatable = this.CurrentUpdatable as Updatable;
                if (currentUpdatable != null)
                {
                    currentUpdatable.ExpansionRules = rules;
                }
            }

            public void SetDescription(IUpdateDescription description)
            {
                Updatable currentUpdatable = this.CurrentUpdatable as Updatable;
                if (currentUpdatable != null)
                {
                    currentUpdatable.Description = description;
                }
            }

            public void SetCautions(IUpdateCautions cautions)
            {
                Updatable currentUpdatable = this.CurrentUpdatable as Updatable;
                if (currentUpdatable != null)
                {
                    currentUpdatable.Cautions = cautions;
                }
            }

            public void PushInstallDef(InstallDef installDef)
            {
                this.stackInstallDefs.Push(installDef);
            }
            public void PopInstallDef()
            {
                this.stackInstallDefs.Pop();
            }
            public InstallDef CurrentInstallDef
            {
                get
                {
                    // Null outside every element that defines install attributes.
                    if (this.stackInstallDefs.Count <= 0) return null;
                    return this.stackInstallDefs.Peek();
                }
            }
            public string CurrentInstallType
            {
                get
                {
                    if (this.CurrentInstallDef == null) return null;
                    return this.CurrentInstallDef.InstallType;
                }
            }

            public void PushGroup(IUpdateGroup group)
            {
                this.stackGroups.Push(group);
            }
            public void PopGroup()
            {
                this.stackGroups.Pop();
            }
            public IUpdateGroup CurrentGroup
            {
                get
                {
                    if (this.stackGroups.Count <= 0) return null;
                    return this.stackGroups.Peek();
                }
            }

            public void AddDocument(Document document)
            {
                // The list is optional; without it, documents are not collected.
                if (this.documents != null)
                    this.documents.Add(document);
            }
        }

        internal class MyFileInfo : IFileInfo
        {
            private long _fileSize;
            private DateTime _created;
            private DateTime _modified;

            public DateTime CreationTimeUtc
            {
                get { return _created; }
            }


            public DateTime LastWriteTimeUtc
            {
                get { return _modified; }
            }


            public long FileSize
            {
                get { return _fileSize; }
            }

            // MyFileInfo Implementation
            private MyFileInfo()
            {
            }

            /// <summary>
            /// A size that does not parse stays 0. The info is returned when both dates parse or
            /// when the size is positive, otherwise null. Example: size="1024" with no dates
            /// returns an info with default dates, and dates without a size return an info with
            /// FileSize 0.
            /// </summary>
            public static MyFileInfo TryCreate(XmlElement element)
            {
                MyFileInfo result = new MyFileInfo();
                Int64.TryParse(XmlTools.GetAttribute(element, @"size"), out result._fileSize);
                // Dates are read with the current culture and taken as UTC when unmarked. Modified
                // is parsed only when created succeeds.
                if (DateTime.TryParse(XmlTools.GetAttribute(element, @"created"), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result._created) &&
                        DateTime.TryParse(XmlTools.GetAttribute(element, @"modified"), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result._modified))
                {
                    return result;
                }
                else if (result._fileSize > 0)
                {
                    return result;
                }
                else
                {
                    return null;
                }
            }

        }

    }
}
