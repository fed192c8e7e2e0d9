using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Keza.Model
{
    /// <summary>
    /// Place to put metadata about a TextualTag or other object that can support an AttributesTag.
    /// 
    /// The data will be in the form of a string that contains attribute names and values in markup.
    /// 
    /// This class helps to construct and parse that string, and provides convenient accessors to read
    /// specific attributes.
    /// </summary>
    public class AttributesTag
    {
        Dictionary<string, string> attributes = new Dictionary<string, string>();

        /// <summary>
        /// Given a string (like the content stored in a TextualTag), returns an AttributesTag object.
        /// If there are no valid attributes in that string, then the returned AttributesTag will be
        /// empty (Count will be zero).
        /// </summary>
        /// <param name="text">Text that is probably (or maybe) an attributes string.</param>
        /// <returns>Returns an AttributesTag; throws if the string is not enclosed in ":(" and "):".</returns>
        public static AttributesTag Parse(string text)
        {
            // The ":(" and "):" markers are required; other text throws rather than returning an
            // empty tag. A null text throws as well.
            if (!text.StartsWith(":(", StringComparison.OrdinalIgnoreCase) || !text.EndsWith("):", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid attributes syntax");
            }
            // Strips the two-character markers at each end.
            text = text.Substring(2, text.Length - 4);

            AttributesTag at = new AttributesTag();

            MatchCollection matches = AttributesRx.Matches(text);
            foreach (Match m in matches)
            {
                string name = m.Groups[1].Value;
                string value = m.Groups[2].Value;
                // Later duplicates of an attribute name replace earlier ones. Text outside
                // name="value" pairs is ignored.
                at.attributes[name] = value;
            }
            return at;
        }

        /// <summary>
        /// Returns the value property for the attribute given (by name).
        /// Returns null if the attribute name is not found.
        /// </summary>
        public string GetAttributeValue(string name)
        {
            if (attributes.ContainsKey(name))
            {
                return attributes[name];
            }
            return null;
        }

        /// <summary>
        /// Given a string like "familyName:Roboto;weight:300", it returns a dictionary of property/value pairs.
        /// </summary>
        private static Dictionary<string, string> GetProperties(string propertiesString)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            MatchCollection matches = PropertiesRx.Matches(propertiesString);
            foreach (Match m in matches)
            {
                string propertyName = m.Groups[1].Value.Trim();
                string value = m.Groups[2].Value;
                // Values cannot hold ';' or '"', and names cannot hold ':'; the regex splits at
                // the first colon. Spaces around a name, as after "; ", are dropped.
                ret[propertyName] = value;
            }
            return ret;
        }

        /// <summary>
        /// Returns the value of a property. For example, if style="font-family:Courier", then
        /// calling this.GetPropertyValue("style", "font-family") would return "Courier".
        /// </summary>
        public string GetPropertyValue(string attributeName, string propertyName)
        {
            string attr = GetAttributeValue(attributeName);
            if (attr == null)
            {
                return null;
            }
            Dictionary<string, string> dict = GetProperties(attr);
            if (dict.ContainsKey(propertyName))
            {
                return dict[propertyName];
            }
            return null;
        }

        /// <summary>
        /// Sets the value specified. For example, to set style="font-family:Courier", you'd call
        /// this.SetPropertyValue("style", "font-family", "Courier").
        /// 
        /// If the given attributeName doesn't exist, it will be created.
        /// 
        /// If the value is null or empty, the property will be removed.
        /// If the last property is removed, the attribute itself will be removed.
        /// </summary>
        public void SetPropertyValue(string attributeName, string propertyName, string value)
        {
            string attr = GetAttributeValue(attributeName);
            if (attr == null)
            {
                attr = "";
            }
            Dictionary<string, string> dict = GetProperties(attr);
            // A null or empty value removes the property instead of storing it empty.
            if (!string.IsNullOrEmpty(value))
            {
                dict[propertyName] = value;
            }
            else if (dict.ContainsKey(propertyName))
            {
                dict.Remove(propertyName);
            }

            StringBuilder sb = new StringBuilder();
            int count = 0;
            // Properties are written back joined by ';' with no spaces, so spacing from the parsed
            // string is not kept.
            foreach (string p in dict.Keys)
            {
                if (count > 0)
                {
                    sb.Append(";");
                }
                sb.Append(p + ":" + dict[p]);
                count++;
            }
            attr = sb.ToString();
            // An attribute left with no properties is removed, so ToString does not emit an empty
            // attribute.
            if (attr.Length > 0)
            {
                attributes[attributeName] = attr;
            }
            else if (attributes.ContainsKey(attributeName))
            {
                attributes.Remove(attributeName);
            }
            return;
        }

        /// <summary>
        /// Attribute names are word characters only; values are double-quoted and cannot contain
        /// '"'.
        /// </summary>
        static readonly string AttributesRxString = @"(\w+)=""([^""]*)""";
        static readonly Regex AttributesRx = new Regex(AttributesRxString, RegexOptions.Compiled);
        static readonly string PropertiesRxString = @"([^"";:]+):([^"";]+)";
        static readonly Regex PropertiesRx = new Regex(PropertiesRxString, RegexOptions.Compiled);


        /// <summary>
        /// Converts an AttributesTag back into the string it represents.
        /// </summary>
        public override string ToString()
        {
            // An empty tag serialises to an empty string, not ":():", so it cannot be parsed back
            // by Parse.
            if (attributes.Count == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(":(");
            int count = 0;
            foreach (string n in attributes.Keys)
            {
                if (count > 0)
                {
                    sb.Append(" ");
                }
                // Values are written unescaped; a value containing '"' would not parse back.
                sb.Append(n + "=\"" + attributes[n] + "\"");
                count++;
            }
            sb.Append("):");
            return sb.ToString();
        }
    }
}
