/*
 * Holds one registered installation (name, version, folders, registration time, registrar and
 * deleted flag) and converts it to and from a list of name/value attributes. The attribute
 * constructor reads such a list. Factory wraps that constructor and rejects entries without a
 * usable name. Render writes an installation back through Attributes.Render under the same names
 * the constructor reads. The time is rendered in universal "u" format, and Deleted is rendered
 * only when it is set.
 */
using System;
using System.Reflection;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    public class Installation : IUpdatableBase
    {
        /// <summary>
        /// Version and InstallationFolders stay null here. The time and the registrar are stamped
        /// at construction.
        /// </summary>
        public Installation(string name)
        {
            Name = name;

            // This is local time. Render converts it to universal time before writing it.
            RegistrationTime = DateTime.Now;
            // This is the name of the assembly that contains this code, not the name of the
            // program that calls it.
            Registrar = Assembly.GetExecutingAssembly().GetName().Name;

            Deleted = false;
        }
        /// <summary>
        /// Names are matched ignoring case and unknown names are skipped. When a name repeats, the
        /// last one wins.
        /// </summary>
        public Installation(Attribute?[]attributes)
        {
            // Properties that are not named in the list keep their defaults: null strings, the
            // default DateTime and Deleted false.
            Deleted = false;
            // A null attributes array throws here, when foreach reads it.
            foreach (var attr in attributes)
            {
                if (attr != null)
                {
                    // An attribute with a null name throws here.
                    switch (attr.AttributeName!.ToLowerInvariant())
                    {
                        case "name":
                            Name = attr.AttributeValue!;
                            break;

                        case "version":
                            Version = attr.AttributeValue!;
                            break;

                        case "installationfolders":
                            // Both folder cases set the same property, so whichever appears later
                            // replaces the whole folder list.
                            InstallationFolders = attr.AttributeValues!;
                            break;

                        case "installationfolder":
                            InstallationFolders = new string[] { attr.AttributeValue! };
                            break;

                        case "registrationtime":
                            // An unparseable time keeps the default DateTime value and does not
                            // throw.
                            if (DateTime.TryParse(attr.AttributeValue, out DateTime dt))
                            {
                                RegistrationTime = dt;
                            }
                            break;

                        case "registrar":
                            Registrar = attr.AttributeValue!;
                            break;

                        case "deleted":
                            // "Y..."/"yes", "true" in any case, or "1" means deleted. An attribute
                            // with no value throws here.
                            Deleted = (attr.AttributeValue.StartsWith("Y", StringComparison.InvariantCultureIgnoreCase) || (attr.AttributeValue.ToLower() == "true") || (attr.AttributeValue == "1"));
                            break;
                    }
                }
            }
        }

        public string? Name { get; set; }
        public string? Registrar { get; set; }
        public string? Version { get; set; }

        public string[]? InstallationFolders { get; set; }

        public DateTime RegistrationTime { get; set; }

        public bool Deleted { get; set; }

        // may return null
        public static Installation? Factory(Attribute?[] attributes)
        {
            Installation? result = new Installation(attributes);
            // Example: a list with only a version, or with the name "", gives null here. A list
            // with the name "App" returns the instance.
            if (result.Name != null && result.Name.Length > 0)
            {
                return result;
            }
            return null;
        }

        public static string? Render(Installation? installation)
        {
            if (installation != null)
            {
                // A live installation puts a null entry in place of Deleted, so "Deleted" is
                // written only for deleted entries.
                return Attributes.Render(
                    new Attribute?[] {
                        new Attribute("Name", installation.Name),
                        new Attribute("Version", installation.Version),
                        new Attribute("InstallationFolders", installation.InstallationFolders),
                        new Attribute("RegistrationTime", installation.RegistrationTime.ToUniversalTime().ToString("u")),
                        new Attribute("Registrar", installation.Registrar),
                        installation.Deleted ? new Attribute("Deleted", "true") : null
                    }
                );
            }

            // A null installation renders as null rather than as an empty string.
            return null;
        }
    }
}
