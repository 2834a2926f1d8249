// Stand-in for the Simple Localization asset (Assets.SimpleLocalization): reads the localization table, the
// CSV files that ship with the game (Resources/Localization, first column the key, then one per language),
// and looks keys up in its first language. A key that the table lacks is shown as it is written.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace Assets.SimpleLocalization
{
    public static class LocalizationManager
    {
        private static Dictionary<string, string> table;

        public static string Localize(string localizationKey)
        {
            if (table == null)
            {
                Read();
            }
            return table.TryGetValue(localizationKey, out var text) ? text : localizationKey;
        }

        private static void Read()
        {
            table = new Dictionary<string, string>();
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization");
            foreach (var file in Directory.GetFiles(folder, "*.csv"))
            {
                using (var parser = new TextFieldParser(file) { Delimiters = new[] { "," }, HasFieldsEnclosedInQuotes = true })
                {
                    parser.ReadFields();
                    while (!parser.EndOfData)
                    {
                        var fields = parser.ReadFields();
                        table[fields[0]] = fields[1];
                    }
                }
            }
        }
    }
}
