/*
 * Describes one update on offer: its name and version, the installables owned by it, the match and
 * expansion rules, the descriptive texts, the optional flag and the group. MarkInstalled records
 * the update in the user's main registration file once it has been installed into a folder.
 */
using VelmeTro.InternetUpdate.RuntimeBase.Registration;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    class Updatable : IUpdatable, IUpdatableBase
    {
        private string name;
        private string version;
        private Installables installables;
        private IUpdateRules? rules;
        private IUpdateDescription? description;
        private IUpdateCautions? cautions;
        private bool isOptional;
        private IUpdateRules? expansionRules;
        private string? displayName;
        private IUpdateGroup? group;

        public Updatable()
        {
            // Name and Version start as empty strings, not null. An empty version later converts
            // to [0] and compares equal to "0".
            name = version = "";
            // The installables collection gets this updatable as its owner at construction.
            installables = new Installables(this);
            isOptional = false;
            displayName = null;
        }

        public string Name { set => name = value; get => name; }
        public string Version { set => version = value; get => version; }
        /// <summary>
        /// Installable and Installables return the same object, one typed as the interface and one
        /// as the concrete class.
        /// </summary>
        public IInstallable Installable => installables;
        public Installables Installables => installables;

        public IUpdateRules? Rules { set => rules = value; get => rules; }
        public IUpdateDescription? Description { set => description = value; get => description; }
        public IUpdateCautions? Cautions { set => cautions = value; get => cautions; }

        /// <summary>
        /// Adds a registration in the user's main file with the current time and this assembly as
        /// registrar.
        /// </summary>
        internal void MarkInstalled(string localTargetDir)
        {
            // Version and the folder are copied at call time, so later changes to Version are not
            // recorded.
            Runtime.RegistrationFile.Add(new Registration.Installation(Name) {
                Version = Version,
                InstallationFolders = new string[] { localTargetDir }
            });
        }

        /// <summary>
        /// IsOptional can be set directly, but a later assignment to ExpansionRules overwrites it.
        /// </summary>
        public bool IsOptional { set => isOptional = value; get => isOptional; }
        public IUpdateRules? ExpansionRules
        {
            // Setting rules that expand another product also marks this updatable as optional.
            // Clearing them makes it non-optional.
            set { expansionRules = value; IsOptional = (value != null && value.ExpandsName != null && value.ExpandsName.Length > 0); }
            get => expansionRules;
        }

        public string DisplayName
        {
            set => displayName = value;
            // Name is used until a display name is set. Assigning null brings back that fallback.
            get => displayName == null ? name : displayName;
        }

        public IUpdateGroup? Group
        {
            set => group = value;
            get => group;
        }
    }
}
