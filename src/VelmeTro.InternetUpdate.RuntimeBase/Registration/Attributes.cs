/*
 * Splits a line into its attributes and joins attributes back into one line, through
 * Attribute.Parse and Attribute.Render.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    public class Attributes
    {
        public static Attribute[] Parse(string line)
        {
            var result = new List<Attribute>();
            // index is shared by all Parse calls, so each call continues where the last one
            // stopped; for a:"1" b:"2","3" # x the loop yields two attributes, and the comment
            // makes Parse return null.
            int index = 0;
            Attribute? attr;

            // eat comments
            while (index < line.Length && (attr = Attribute.Parse(line, ref index)) != null)
            {
                result.Add(attr);
            }
            return result.ToArray();
        }

        public static string Render(Attribute?[] attributes)
        {
            var result = new StringBuilder();
            foreach (Attribute? attr in attributes)
            {
                if (attr != null)
                {
                    // Null entries are skipped, so no extra spaces appear between the rendered
                    // attributes.
                    if (result.Length > 0)
                    {
                        result.Append(" ");
                    }
                    
                    result.Append(Attribute.Render(attr));
                }
            }

            return result.ToString();
        }
    }
}
