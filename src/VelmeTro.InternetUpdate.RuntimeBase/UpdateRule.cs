/*
 * Decides whether a registered installation matches an updatable. The checks are: that an
 * installation exists, that the name matches, that it is the product being expanded, and that its
 * version is equal to, at least or at most a given version. UpdateRules combines rules with AND
 * and keeps the last expansion target. Each rule also gives a display text through RulesText, and
 * these texts are joined with CRLF. ExpandsName is non-null only for expansion rules and for sets
 * that contain one.
 */
namespace VelmeTro.InternetUpdate.RuntimeBase
{
    using System;

    class UpdateRule : IUpdateRules
    {
        /// <summary>
        /// Kept for subclasses. The base check does not use it.
        /// </summary>
        protected IUpdatable updatable;

        public UpdateRule(IUpdatable updatable)
        {
            this.updatable = updatable;
        }

        /// <summary>
        /// Any non-null installation passes. Nothing about it is compared.
        /// </summary>
        public virtual bool RulesChecked(IUpdatableBase? installation)
        {
            return installation != null;
        }

        /// <summary>
        /// This member is not virtual, so subclasses cannot change it.
        /// </summary>
        public string? ExpandsName => null;

        public virtual string RulesText => "updatable installed";

        /// <summary>
        /// Example: ["updatable installed", "name matches"] gives "updatable installed\r\nname
        /// matches". Because the separator depends on the result length, a leading null or empty
        /// entry adds no separator.
        /// </summary>
        internal static string CombineRulesTexts(string[] texts)
        {
            string result = string.Empty;
            if (texts != null)
            {
                foreach (string text in texts)
                {
                    if (result.Length > 0)
                    {
                        result += "\r\n";
                    }
                    // A null entry just adds nothing after the separator.
                    result += text;
                }
            }
            return result;
        }
    }

    class UpdateRuleName : UpdateRule
    {
        public UpdateRuleName(IUpdatable updatable) : base(updatable) { }
        public override bool RulesChecked(IUpdatableBase? installation)
        {
            // The name comparison is ordinal and case-sensitive, unlike the attribute names read
            // by Installation.
            return base.RulesChecked(installation) && (updatable != null) && installation!.Name == updatable.Name;
        }

        public override string RulesText
        {
            // The base text comes first, so this rule's text lists both checks it performs.
            get => CombineRulesTexts(new string[] { base.RulesText, "name matches" });
        }
    }

    class ExpansionUpdateRule : IUpdateRules
    {
        private string expands;
        public ExpansionUpdateRule(string expands)
        {
            this.expands = expands;
        }
        public bool RulesChecked(IUpdatableBase? installation)
        {
            // The comparison is exact and case-sensitive. Versions are not looked at.
            return (installation != null) && installation.Name == expands;
        }
        public string? ExpandsName => expands;
        public string? RulesText => "expands \"" + expands + "\"";
    }

    abstract class UpdateRuleVersionRequiredBase : IUpdateRules
    {
        protected string version;
        public abstract bool RulesChecked(IUpdatableBase? installation);
        public UpdateRuleVersionRequiredBase(string version)
        {
            this.version = version;
        }

        protected int CompareVersion(string otherVersion)
        {
            // The installed version comes first, so a positive result means the installation is
            // newer than the rule's version.
            return UpdatableVersion.Compare(otherVersion, version);
        }

        public string? ExpandsName => null;
        public virtual string? RulesText => "eq. " + version;
    }

    class UpdateRuleVersionRequired : UpdateRuleVersionRequiredBase
    {
        public UpdateRuleVersionRequired(string version) : base(version) { }
        public override bool RulesChecked(IUpdatableBase? installation)
        {
            // Example with the rule version "2.0": an installed "2.0.0" or "v2" passes, but
            // "2.0.1" fails.
            return (installation != null) && CompareVersion(installation.Version) == 0;
        }
        public override string RulesText => "eq. " + version;
    }

    class UpdateRuleMinVersionRequired : UpdateRuleVersionRequiredBase
    {
        public UpdateRuleMinVersionRequired(string version) : base(version) { }
        public override bool RulesChecked(IUpdatableBase? installation)
        {
            // Example with the rule version "1.4": an installed "1.4" or "1.5" passes, but "1.3.9"
            // fails.
            return (installation != null) && CompareVersion(installation.Version) >= 0;
        }
        public override string RulesText => "min. " + version;
    }

    class UpdateRuleMaxVersionRequired : UpdateRuleVersionRequiredBase
    {
        public UpdateRuleMaxVersionRequired(string version) : base(version) { }
        public override bool RulesChecked(IUpdatableBase? installation)
        {
            // The limit is inclusive: with the rule version "3", an installed "3.0" passes but
            // "3.0.1" fails.
            return (installation != null) && CompareVersion(installation.Version) <= 0;
        }
        public override string RulesText => "max. " + version;
    }

    class UpdateRules : IUpdateRules
    {
        public UpdateRules()
        {
            // Rules are kept in the order they are added, and they are checked and described in
            // that order.
            rules = new System.Collections.Generic.List<IUpdateRules>();
        }

        public void Add(IUpdateRules rule)
        {
            if (rule != null)
            {
                // Null rules are ignored, so the list never holds a null.
                rules.Add(rule);
                // When several rules expand something, the last one added sets ExpandsName.
                if (rule.ExpandsName != null)
                {
                    expands = rule.ExpandsName;
                }
            }
        }

        /// <summary>
        /// All rules must pass. An empty rule set accepts anything, including null.
        /// </summary>
        public bool RulesChecked(IUpdatableBase? updatableBase)
        {
            foreach (IUpdateRules rule in rules)
            {
                // Checking stops at the first rule that fails, and later rules are not evaluated.
                if (!rule.RulesChecked(updatableBase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the single rule directly when there is only one, to avoid the wrapper.
        /// </summary>
        public IUpdateRules Fusion => rules.Count == 1 ? rules[0] : this;

        /// <summary>
        /// Stays null until a rule with an expansion target is added.
        /// </summary>
        public string? ExpandsName => expands;
        public string? RulesText
        {
            get
            {
                // One text is produced per rule. A nested UpdateRules contributes its own
                // CRLF-joined block.
                string[] texts = new string[rules.Count];
                for (int i = 0; i < texts.Length; i++)
                {
                    texts[i] = rules[i] != null ? rules[i].RulesText! : null!;
                }
                return UpdateRule.CombineRulesTexts(texts);
            }
        }

        private System.Collections.Generic.List<IUpdateRules> rules;
        private string? expands;
    }
}
