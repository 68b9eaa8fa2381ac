/*
 * Writes media records as CSV text: a header row of column names, then one row per item, each value
 * quoted when it holds a comma, quote or line break, with inner quotes doubled. The first column is
 * the item's catalog name (GetMediaListAsync fills it), which CsvImporter files the item under.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MyMediaCatalogXamarin.Backend
{
    public static class CsvExporter
    {
        /// <summary>
        /// The row's property names, in column order; CsvImporter reads the same names back.
        /// </summary>
        public static readonly string[] Columns = { "catalog_name", "display_name", "title", "media_type", "author", "artist", "starring", "platform", "release_date", "genre", "url", "notes", "date_acquired", "acquired_status", "on_loan", "on_loan_to_from", "consumed", "consumed_date", "barcode", "asin", "custom_field_1", "custom_field_2", "custom_field_3", "image_hyperlink" };

        public static string GenerateCSVFileString(List<CollectionKeeperProDatabase.MediaWithCatalog> mediaList)
        {
            var csv = new StringBuilder();
            csv.AppendLine(string.Join(",", Columns));
            foreach (var m in mediaList)
            {
                csv.AppendLine(string.Join(",", Columns.Select(c => Quote(typeof(CollectionKeeperProDatabase.MediaWithCatalog).GetProperty(c).GetValue(m)?.ToString() ?? ""))));
            }
            return csv.ToString();
        }

        private static string Quote(string value)
        {
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
