/*
 * A minimal set built on a Dictionary whose values are an ignored placeholder; only the keys
 * matter.
 */
using System;
using System.Collections.Generic;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    public sealed class HashSet<T>
    {
        Dictionary<T, char> dict;

        public HashSet() { dict = new Dictionary<T, char>(); }

        /// <summary>
        /// Adding an element already present throws, as Dictionary.Add does.
        /// </summary>
        public void Add(T key) { dict.Add(key, 'X'); }
        public bool Contains(T key) { return dict.ContainsKey(key); }
        public int Count { get { return dict.Count; } }
        public void CopyTo(T[] array) { dict.Keys.CopyTo(array, 0); }
        public T[] ToArray()
        {
            T[] array = new T[Count];
            this.CopyTo(array);
            return array;
        }
    }
}
