using System.Text.RegularExpressions;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// Immutable text of an address, compared by value.
    /// </summary>
    public sealed class Url
    {
        public static readonly Url Empty = new Url(null);

        public Url(string value)
        {
            Value = value ?? "";
        }

        public string Value { get; }

        public bool IsEmpty => Value.Length == 0;

        /// <summary>
        /// "scheme://user:password@host/..." becomes "scheme://user@host/...", for logs.
        /// </summary>
        public string WithoutPassword => Regex.Replace(Value, "^([^:/]+://[^:/@]*):[^@/]*@", "$1@");

        public override string ToString() => WithoutPassword;

        public override bool Equals(object obj) => obj is Url other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();
    }
}
