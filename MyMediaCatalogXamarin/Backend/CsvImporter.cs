/*
 * Reads CSV text in the layout CsvExporter writes (a header row naming the columns) and inserts
 * each row as a media item into the catalog its catalog_name column names, creating catalogs that
 * don't exist yet. Rows without a catalog name go to an "Imported" catalog; empty values are stored as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MyMediaCatalogXamarin.Backend
{
    public class CsvImporter
    {
        public async Task<(int itemsInserted, int catalogsInserted)> ImportCsv(TextReader reader)
        {
            var rows = ReadRows(reader);
            if (!rows.Any())
                throw new Exception("The file is empty.");
            var header = rows[0].Select(x => x.Trim()).ToList();
            int itemsInserted = 0, catalogsInserted = 0;

            using (var db = new CollectionKeeperProDatabase())
            {
                var catalogs = (await db.GetCatalogsAsync()).GroupBy(x => x.catalog_name).ToDictionary(x => x.Key, x => x.First().catalog_id);
                foreach (var row in rows.Skip(1).Where(r => r.Any(v => !string.IsNullOrWhiteSpace(v))))
                {
                    string Field(string column)
                    {
                        var index = header.IndexOf(column);
                        return index >= 0 && index < row.Count && row[index] != "" ? row[index] : null;
                    }
                    var catalogName = string.IsNullOrWhiteSpace(Field("catalog_name")) ? "Imported" : Field("catalog_name");
                    if (!catalogs.TryGetValue(catalogName, out var catalogId))
                    {
                        catalogId = await db.InsertCatalogAsync(catalogName);
                        catalogs[catalogName] = catalogId;
                        catalogsInserted++;
                    }
                    var media = new CollectionKeeperProDatabase.Media();
                    foreach (var column in CsvExporter.Columns.Where(c => c != "catalog_name"))
                    {
                        var property = typeof(CollectionKeeperProDatabase.Media).GetProperty(column);
                        var value = Field(column);
                        property.SetValue(media, property.PropertyType == typeof(bool) ? (object)(bool.TryParse(value, out var flag) && flag) : value);
                    }
                    media.display_name = media.display_name ?? media.title;
                    await db.InsertMediaAsync(media, catalogId);
                    itemsInserted++;
                }
            }
            return (itemsInserted, catalogsInserted);
        }

        /// <summary>
        /// Splits CSV text into rows of values; quoted values may hold commas, doubled quotes and
        /// line breaks. A quote inside an unquoted value is kept as text.
        /// </summary>
        private static List<List<string>> ReadRows(TextReader reader)
        {
            var text = reader.ReadToEnd();
            var rows = new List<List<string>>();
            var row = new List<string>();
            var value = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else value.Append(c);
                }
                else if (c == '"' && value.Length == 0) quoted = true;
                else if (c == ',') { row.Add(value.ToString()); value.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(value.ToString()); value.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else value.Append(c);
            }
            if (value.Length > 0 || row.Any())
            {
                row.Add(value.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
