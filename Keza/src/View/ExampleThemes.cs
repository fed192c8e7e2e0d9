/*
 * Reads a list of themes from a JSON file embedded as a resource and indexes them by theme name
 * for lookup and listing.
 */
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Keza;
using Newtonsoft.Json;
using Keza.Model;

namespace Keza.View
{
    public class ExampleThemes
    {
        Dictionary<string, Theme> themes = new Dictionary<string, Theme>();

        public ExampleThemes()
        {
            var assembly = Assembly.GetAssembly(typeof(ExampleThemes));

            string resourceName = "KezaCore.Keza.View.ExampleThemes.json";
            string json;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            // Dictionary.Add throws on a repeated name, so every theme in the resource needs a
            // distinct Name.
            List<Theme> themes = JsonConvert.DeserializeObject<List<Theme>>(json);

            foreach (Theme theme in themes)
            {
                this.themes.Add(theme.Name, theme);
            }
        }

        /// <summary>
        /// Returns null for a null or unknown name instead of throwing.
        /// </summary>
        public Theme GetTheme(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (themes.ContainsKey(name))
            {
                return themes[name];
            }

            return null;
        }

        public string[] GetThemeNames()
        {
            List<string> themeNames = new List<string>();
            foreach (string s in themes.Keys)
            {
                themeNames.Add(s);
            }
            return themeNames.ToArray();
        }
    }

}
