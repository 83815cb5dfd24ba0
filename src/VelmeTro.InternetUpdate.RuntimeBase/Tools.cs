using System.Xml;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    internal static class Tools
    {
        /// <summary>
        /// The address up to and including its last '/', the folder the file lies in.
        /// </summary>
        public static Url BaseUrl(Url url)
        {
            return new Url(url.Value.Substring(0, url.Value.LastIndexOf('/') + 1));
        }
    }

    internal static class XmlTools
    {
        public static string GetAttribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        public static string GetAttribute(XmlElement element, string name, string defaultValue)
        {
            return GetAttribute(element, name) ?? defaultValue;
        }
    }
}
