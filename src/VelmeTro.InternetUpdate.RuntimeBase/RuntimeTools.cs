/*
 * Turns configuration text into concrete values: %NAME% tokens in paths become folder paths,
 * wildcard patterns become lists of existing files, and argument arrays become one quoted
 * command-line string. Path resolution goes through an IVariableResolver whose default looks up
 * Environment.SpecialFolder names.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    class RuntimeTools
    {
        public static string ResolvePath(string path)
        {
            return ResolvePath(path, new EnvironmentVariableResolver());
        }

        public static string[]? ResolvePaths(string[]? paths)
        {
            return ResolvePaths(paths, new EnvironmentVariableResolver());
        }

        /// <summary>
        /// Resolves each element with the same resolver into a new array of equal length; a null
        /// array gives null.
        /// </summary>
        public static string[]? ResolvePaths(string[]? paths, IVariableResolver resolver)
        {
            if (paths != null)
            {
                var result = new string[paths.Length];
                for (int i = 0; i < paths.Length; i++)
                {
                    result[i] = ResolvePath(paths[i], resolver);
                }
                return result;
            }
            return null;
        }

        public static string ResolvePath(string path, IVariableResolver resolver)
        {
            // Copies the text between tokens and replaces each %NAME% with
            // resolver.ResolveVariable(NAME). Example: a%X%b copies a, resolves X found between
            // the percent signs at 1 and 3, and appends b after the loop. An opening % without a
            // closing one throws unless it is the last character, and %% passes an empty name to
            // the resolver.
            int position = 0, nextPosition = 0;

            var text = new StringBuilder();
            while (nextPosition < path.Length && (nextPosition = path.IndexOf('%', position)) >= 0)
            {
                if (nextPosition > position)
                {
                    text.Append(path.Substring(position, nextPosition - position));
                }
                nextPosition++;

                // A single '%' as the last character is dropped, not copied: position is moved
                // past it.
                position = nextPosition;
                if (nextPosition < path.Length)
                {
                    int endPosition = path.IndexOf('%', nextPosition);
                    if (endPosition < 0)
                    {
                        throw new ArgumentException("missing % in path " + path);
                    }
                    string variable = path.Substring(nextPosition, endPosition - nextPosition);

                    text.Append(
                        resolver.ResolveVariable(variable)
                    );

                    // Both cursors move past the closing %; when that was the last character the
                    // loop condition then ends the loop.
                    nextPosition = position = endPosition + 1;
                }
            }
            if (position < path.Length)
            {
                text.Append(path.Substring(position));
            }
            return text.ToString();
        }

        internal interface IVariableResolver
        {
            string ResolveVariable(string variable);
        }

        private class EnvironmentVariableResolver : IVariableResolver
        {
            /// <summary>
            /// Tries the name as an Environment.SpecialFolder member, ignoring case, so
            /// %programfiles% and %ProgramFiles% give the same folder; other names go to the
            /// fallback, so ordinary environment variables such as TEMP resolve to an empty string.
            /// </summary>
            public string ResolveVariable(string variable)
            {
                try
                {
                    System.Environment.SpecialFolder sf = (System.Environment.SpecialFolder)Enum.Parse(typeof(System.Environment.SpecialFolder), variable, true);
                    return System.Environment.GetFolderPath(sf);
                }
                catch (ArgumentException) {}

                // default
                return ResolveVariable_PreDotNet4(variable);
            }

            static string ResolveVariable_PreDotNet4(string variable)
            {
                // Only ProgramFilesX86 is handled: it reads the ProgramFiles(x86) environment
                // variable and, when that is unset or empty, uses the ProgramFiles folder; any
                // other name gives an empty string.
                if (variable.Equals("ProgramFilesX86", StringComparison.InvariantCultureIgnoreCase))
                {
                    variable = "ProgramFiles(x86)";
                    string? result = Environment.GetEnvironmentVariable(variable);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result!;
                    }
                        
                    try {
                        return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                    }
                    catch (ArgumentException)
                    {
                        // NOP
                    }
                }

                return ""; // if not defined as variable, return empty string
            }
        }

        public interface IExclusions
        {
            /// <summary>
            /// Returns true for a file path that is to be left out of the results.
            /// </summary>
            bool Exclude(string? filename);
        }

        public static string[] FindMatchingFiles(string localBaseDir, string pattern, IExclusions exclusions)
        {
            return FindMatchingFiles(localBaseDir, pattern, exclusions, false);
        }

        public static string[] FindMatchingFiles(string localBaseDir, string pattern, IExclusions exclusions, bool flagDeep)
        {
            // add | list in order to support more than one source declaration, having a common base and differing extensions
            if (pattern.IndexOf('|') >= 0)
            {
                var resultList = new List<string>();

                // The pattern is split at its first * or ?: the text before it is a shared prefix
                // and each |-separated part after it a suffix, so bin\app*.exe|*.dll searches
                // bin\app*.exe, then bin\app*.dll. Results are joined in that order without
                // removing duplicates; a | pattern with no wildcard goes on unchanged.
                int p1 = pattern.IndexOfAny("*?".ToCharArray());
                if (p1 >= 0)
                {
                    string[] extensions = pattern.Substring(p1).Split("|".ToCharArray());
                    string baseDirPlusFileBase = pattern.Substring(0, p1);

                    foreach (var ext in extensions)
                    {
                        resultList.AddRange(FindMatchingFilesStandard(localBaseDir, baseDirPlusFileBase + ext, exclusions, flagDeep));
                    }

                    return resultList.ToArray();
                }
            }

            return FindMatchingFilesStandard(localBaseDir, pattern, exclusions, flagDeep);
         }

        private static string[] FilterExclusions(string[]? files, IExclusions? exclusions)
        {
            // Without exclusions the given array is returned as it is; otherwise a new array keeps
            // the files for which Exclude returns false.
            if (exclusions == null)
            {
                return files!;
            }
            var result = new List<string>();
            foreach (var file in files!)
            {
                if (!exclusions.Exclude(file))
                {
                    result.Add(file);
                }
            }
            return result.ToArray();
        }

        private static string[]? GetDirectoryFiles(string? path, string? pattern, SearchOption searchOption)
        {
            // A missing folder gives an empty array instead of the exception Directory.GetFiles
            // would throw.
            if (Directory.Exists(path!))
            {
                return Directory.GetFiles(path!, pattern!, searchOption);
            }
            return new string[0];
        }

        private static string[] FindMatchingFilesStandard(string localBaseDir, string pattern, IExclusions? exclusions, bool flagDeep)
        {
            // A relative pattern is placed under localBaseDir, which is itself taken from the
            // current directory when empty or relative; base tools with pattern *.dll becomes
            // tools\*.dll under the current directory.
            if (!Path.IsPathRooted(pattern))
            {
                if (localBaseDir.Length < 1)
                {
                    localBaseDir = Directory.GetCurrentDirectory();
                }
                else if (!Path.IsPathRooted(localBaseDir))
                {
                    localBaseDir = Path.Combine(Directory.GetCurrentDirectory(), localBaseDir);
                }

                pattern = Path.Combine(localBaseDir, pattern);
            }

            // Everything before the last separator is the folder and the rest the file mask, so
            // wildcards work only in the final segment; flagDeep applies the mask in all
            // subfolders too.
            string? path = pattern.Substring(0, pattern.LastIndexOf(Path.DirectorySeparatorChar));
            string? filePattern = pattern.Substring(pattern.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            return FilterExclusions(
                GetDirectoryFiles(path, filePattern, flagDeep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly),
                exclusions
            );

        }

        public static string ToArgumentsString(string[]? arguments)
        {
            // Each non-empty argument is quoted and separated by one space; null and empty entries
            // are dropped, so a b, an empty entry and c\ become "a b" "c\\".
            var result = new StringBuilder("");
            if (arguments != null)
            {
                foreach (string? arg in arguments)
                {
                    if (arg != null && arg.Length > 0)
                    {
                        if (result.Length > 0)
                        {
                            result.Append(' ');
                        }
                        result.Append('"');
                        result.Append(arg);
                        // Trailing backslashes are doubled so they do not escape the closing quote.
                        result.Append('\\', arg.Length - arg.TrimEnd('\\').Length);
                        result.Append('"');
                    }
                }
            }
            return result.ToString();
        }
    }
}
