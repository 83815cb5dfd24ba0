/*
 * Holds one named attribute with zero or more string values and converts it to and from text of
 * the form name:"v1","v2". Render quotes each value and escapes backslash and quote through
 * Escaped. Parse reads the same form from a shared string and cursor, so several attributes can be
 * read one after another from one line. Parse also accepts @"..." values, whose backslashes are
 * kept as they are, and treats # or // as a comment that ends the input.
 */
using System;
using System.Collections.Generic;

namespace VelmeTro.InternetUpdate.RuntimeBase.Registration
{
    public class Attribute
    {
        private string? name;
        private string[]? values;

        public Attribute() : this(null, (string[]?)null) { }

        public Attribute(string name, string value) : this(name, new string[] { value }) { }

        public Attribute(string? name, string[]? values)
        {
            this.name = name;
            this.values = values;
        }

        public string? AttributeName { set => name = value; get => name; }
        public string?[]? AttributeValues { set => values = value; get => values; }
        /// <summary>
        /// Reading returns the first value, or null when there are none; writing replaces the whole
        /// list with a one-element array holding the given value.
        /// </summary>
        public string? AttributeValue { set => values = new string[] { value! }; get => (values != null && values.Length > 0) ? values[0] : null; }

        /// <summary>
        /// True only for two or more values; a single value, an empty array or a null list are all
        /// not a list.
        /// </summary>
        public virtual bool IsList => (values != null && values.Length > 1);

        /// <summary>
        /// Writes no space after the colon; a null value list gives just "name:", and a null
        /// attribute gives null. Example: name n with values a"b and c\d renders as
        /// n:"a\"b","c\\d".
        /// </summary>
        public static string? Render(Attribute? attribute)
        {
            if (attribute != null)
            {
                string valueList = string.Empty;
                if (attribute.values != null)
                {
                    for (int i = 0; i < attribute.values.Length; i++)
                    {
                        if (i > 0)
                        {
                            valueList += ",";
                        }
                        valueList += "\"" + Escaped(attribute.values[i]) + "\"";
                    }
                }

                return attribute.name + ":" + valueList;
            }
            return null;
        }
        private enum TextConstantMode
        {
            EscapeBackslash = 0,
            PathConstant = 1,
        }


        static void SkipWhites(string text, ref int index)
        {
            // skip whites
            while (index < text.Length && char.IsWhiteSpace(text, index))
            {
                index++;
            }
        }

        static bool IsComment(string text, int index)
        {
            // skip comments
            return (index < text.Length && text[index] == '#') ||
                    (index + 1 < text.Length && text[index] == '/' && text[index + 1] == '/');
        }

        /// <summary>
        /// Reads a quoted value at index and leaves index just past the closing quote. In the
        /// default mode a backslash takes the next character literally, so \" and \\ give " and \;
        /// after @ a backslash is ordinary and the value ends at the first quote. Returns null when
        /// no opening quote follows, and throws when the closing quote is missing.
        /// </summary>
        static string? ParseTextConstant(string text, ref int index)
        {
            TextConstantMode mode = TextConstantMode.EscapeBackslash;
            if (index < text.Length && text[index] == '@')
            {
                mode = TextConstantMode.PathConstant;
                index++;
            }

            if (index < text.Length && text[index] == '"')
            {
                index++;    // skip first '"'

                string value = "";
                while (index < text.Length && text[index] != '"')
                {
                    if (mode == TextConstantMode.EscapeBackslash && text[index] == '\\')
                    {
                        if (index + 1 < text.Length)
                        {
                            value += text[index + 1];
                        }
                        // Skips the backslash and the escaped character together; when the
                        // backslash is the last character, index passes the length, the loop ends
                        // and the missing-quote exception follows.
                        index += 2;
                    }
                    else
                    {
                        value += text[index++];
                    }
                }

                // text[index] == '"' or end of text -----
                if (index < text.Length && text[index] == '"')
                {
                    index++; // skip last '"'
                    return value;
                }
                else
                {
                    throw new ArgumentException("expected trailing '\"' at position " + index);
                }
            }
            return null;
        }

        // may return null
        public static Attribute? Parse(string text, ref int index)
        {
            // Returns null and moves index to the end when only whitespace or a comment remains,
            // which ends a caller's loop. Otherwise it reads a name, requires a colon, then reads
            // comma-separated quoted values; for a:"x", @"C:\y" the result is name a with values x
            // and C:\y, and index ends after the last value and its trailing whitespace.
            SkipWhites(text, ref index);

            if ( index >= text.Length || IsComment(text, index) )
            {
                index = text.Length;
                return null;
            }

            // parse name
            string name = "";
            // The name ends at whitespace, a colon, a comma or a quote and may be empty, as in
            // :"x"; nothing in it is unescaped.
            while (index < text.Length && !char.IsWhiteSpace(text, index) && ":,\"".IndexOf(text[index]) < 0)
            {
                name += text[index++];
            }

            Attribute result = new Attribute(name, new string[0]);

            // skip whites
            SkipWhites(text, ref index);

            // parse ':'

            if (index < text.Length && text[index] == ':')
            {
                index++;

                // skip whites
                SkipWhites(text, ref index);

                List<string> vals = new List<string>();
                // Continues only while the next token starts with " or @"; a colon followed by
                // anything else leaves the value array empty instead of failing.
                while ( ( ( index < text.Length ) && ( text[ index ] == '"' ) ) || ( index + 1 < text.Length && text.Substring( index, 2 ) == @"@""" ) )
                {
                    string? sValue = ParseTextConstant(text, ref index);
                    if (sValue != null)
                    {
                        vals.Add(sValue);
                    }

                    SkipWhites(text, ref index);
                    // A missing comma ends the value list; whatever follows is left for the next
                    // Parse call.
                    if (index >= text.Length || text[index] != ',')
                    {
                        break;
                    }
                    index++;    // skip ','
                
                    // skip whites
                    SkipWhites(text, ref index);
                }
                result.AttributeValues = vals.ToArray();
            }
            else
            {
                throw new ArgumentException("expected ':' at position " + index);
            }

            return result;
        }



        /// <summary>
        /// Puts a backslash before each backslash and double quote, the reverse of the default mode
        /// of ParseTextConstant; null stays null.
        /// </summary>
        private static string? Escaped(string value)
        {
            if (value != null)
            {
                string result = "";
                int p0 = 0, p1;
                while (p0 < value.Length && (p1 = value.IndexOfAny("\\\"".ToCharArray(), p0)) >= 0)
                {
                    if (p1 > p0)
                    {
                        result += value.Substring(p0, p1 - p0);
                    }

                    switch (value[p1])
                    {
                        case '"': result += "\\\""; break;
                        case '\\': result += "\\\\"; break;
                    }

                    p0 = p1 + 1;
                }
                if (p0 < value.Length)
                {
                    result += value.Substring(p0);
                }
                return result;
            }
            return null;
        }
    }
}
