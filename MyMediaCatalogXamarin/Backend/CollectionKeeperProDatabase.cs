/*
 * The catalog database on SQLite: catalogs, media items, the link between them and the custom
 * field names. Each instance opens one connection, creating any missing table, and closes it when
 * disposed. Every statement takes its values as parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace MyMediaCatalogXamarin.Backend
{
    public class CollectionKeeperProDatabase : IDisposable
    {
        public const string DatabaseFileName = "MyMediaCatalog.db3";
        public const string LegacyDatabaseFileName = "CollectionKeeperPro.db3";
        /// <summary>
        /// Resolved on every read, and Constants.InternalFileStorageDirectory creates the folder if
        /// it is missing, so the path's folder exists before SQLite opens the file.
        /// </summary>
        public static string DatabasePath => Path.Combine(Constants.InternalFileStorageDirectory, DatabaseFileName);

        [Table("media")]
        public class Media
        {
            /// <summary>
            /// Nullable so that InsertMediaAsync can clear it and let SQLite assign the key; after
            /// Insert, sqlite-net writes the new id back into this property.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int? media_id { get; set; }
            public string display_name { get; set; }
            public string title { get; set; }
            public string author { get; set; }
            public string artist { get; set; }
            public string starring { get; set; }
            public string platform { get; set; }
            public string release_date { get; set; }
            public string genre { get; set; }
            public string url { get; set; }
            public string notes { get; set; }
            public string date_acquired { get; set; }
            public string acquired_status { get; set; }
            /// <summary>
            /// sqlite-net stores bool columns as integers 0 and 1.
            /// </summary>
            public bool on_loan { get; set; }
            public string on_loan_to_from { get; set; }
            public bool consumed { get; set; }
            public string consumed_date { get; set; }
            public string barcode { get; set; }
            public string asin { get; set; }
            public string custom_field_1 { get; set; }
            public string custom_field_2 { get; set; }
            public string custom_field_3 { get; set; }
            public string media_type { get; set; }
            public string image_hyperlink { get; set; }
            /// <summary>
            /// Image bytes as a blob; MediaWithCatalogSelect leaves this column out, so list rows
            /// carry null here.
            /// </summary>
            public byte[] image { get; set; }
        }

        /// <summary>
        /// Has no Table attribute and is only filled by Query; the insert and update calls pass
        /// typeof(Media), so its two extra columns are never written to the media table.
        /// </summary>
        public class MediaWithCatalog : Media
        {
            public int? catalog_id { get; set; }
            public string catalog_name { get; set; }
        }

        [Table("catalog")]
        public class CatalogRecord
        {
            [PrimaryKey, AutoIncrement]
            public int catalog_id { get; set; }
            public string catalog_name { get; set; }
            public byte[] catalog_image { get; set; }
            /// <summary>
            /// Not a column: GetCatalogsAsync fills it from the catalog_media link rows.
            /// </summary>
            [Ignore]
            public int total_records { get; set; }
        }

        [Table("catalog_media")]
        public class CatalogMedia
        {
            [PrimaryKey, AutoIncrement]
            public int id { get; set; }
            /// <summary>
            /// Indexed for the joins and deletes that look up links by catalog and by media.
            /// </summary>
            [Indexed]
            public int catalog_id { get; set; }
            [Indexed]
            public int media_id { get; set; }
        }

        [Table("custom_field_name")]
        public class CustomFieldName
        {
            /// <summary>
            /// No AutoIncrement: the constructor seeds ids 1 to 3 itself.
            /// </summary>
            [PrimaryKey]
            public int field_id { get; set; }
            public string field_name { get; set; }
        }

        /// <summary>
        /// Receives the two columns of the grouped count query in GetCatalogsAsync.
        /// </summary>
        private class CountRow
        {
            public int catalog_id { get; set; }
            public int total_records { get; set; }
        }

        private readonly SQLiteConnection _db;

        public CollectionKeeperProDatabase(string databasePath = null)
        {
            _db = new SQLiteConnection(databasePath ?? DatabasePath);
            try
            {
                // CreateTable creates a missing table and adds any missing columns to an existing
                // one, so an older file gains newer columns on open.
                _db.CreateTable<Media>();
                _db.CreateTable<CatalogRecord>();
                _db.CreateTable<CatalogMedia>();
                _db.CreateTable<CustomFieldName>();
                // Seeds only an empty table: a fresh file gets ids 1, 2 and 3 named "Custom Field
                // 1" to "Custom Field 3", and a table with any row is left as it is.
                if (_db.Table<CustomFieldName>().Count() == 0)
                {
                    for (int i = 1; i <= 3; i++)
                        _db.Insert(new CustomFieldName { field_id = i, field_name = "Custom Field " + i });
                }
            }
            catch
            {
                // A file that is not a database (a bad restore) must not stay open.
                _db.Dispose();
                // Rethrows the original exception after the connection is closed.
                throw;
            }
        }

        /// <summary>
        /// Like the other async methods here, it contains no await, so its SQLite work runs
        /// synchronously on the caller's thread and a completed task is returned.
        /// </summary>
        public async Task<List<CatalogRecord>> GetCatalogsAsync()
        {
            var catalogs = _db.Table<CatalogRecord>().OrderBy(x => x.catalog_name).ToList();
            // One grouped query counts the links of all catalogs. For example, links (1,5), (1,6)
            // and (2,7) give {1: 2, 2: 1}.
            var counts = _db.Query<CountRow>("SELECT catalog_id, COUNT(*) AS total_records FROM catalog_media GROUP BY catalog_id")
                .ToDictionary(x => x.catalog_id, x => x.total_records);
            // A catalog with no links has no entry in the dictionary, so it gets 0.
            foreach (var catalog in catalogs)
                catalog.total_records = counts.TryGetValue(catalog.catalog_id, out var count) ? count : 0;
            return catalogs;
        }

        public async Task<int> InsertCatalogAsync(string catalogName)
        {
            var catalog = new CatalogRecord { catalog_name = catalogName };
            _db.Insert(catalog);
            // Insert has written the new autoincrement key back into the object, so this is the
            // new catalog's id.
            return catalog.catalog_id;
        }

        public async Task RenameCatalogAsync(int catalogId, string catalogName)
        {
            // An unknown id changes no row and raises no error.
            _db.Execute("UPDATE catalog SET catalog_name = ? WHERE catalog_id = ?", catalogName, catalogId);
        }

        public async Task SetCatalogImageAsync(int catalogId, byte[] image)
        {
            _db.Execute("UPDATE catalog SET catalog_image = ? WHERE catalog_id = ?", image, catalogId);
        }

        /// <summary>
        /// Removes the catalog with its items.
        /// </summary>
        public async Task DeleteCatalogAsync(int catalogId)
        {
            // The three deletes run in one transaction, so either all of them apply or none does.
            _db.RunInTransaction(() =>
            {
                // Runs first because it finds the items through the link rows that the next
                // statement removes. Any item linked to this catalog is deleted, even if it is
                // also linked to another catalog.
                _db.Execute("DELETE FROM media WHERE media_id IN (SELECT media_id FROM catalog_media WHERE catalog_id = ?)", catalogId);
                _db.Execute("DELETE FROM catalog_media WHERE catalog_id = ?", catalogId);
                _db.Execute("DELETE FROM catalog WHERE catalog_id = ?", catalogId);
            });
        }

        /// <summary>
        /// The inner joins return only items that have a link row, once per link, and leave out
        /// m.image so that lists don't read blobs.
        /// </summary>
        private const string MediaWithCatalogSelect = "SELECT m.media_id, m.display_name, m.title, m.author, m.artist, m.starring, m.platform, m.release_date, m.genre, m.url, m.notes, m.date_acquired, m.acquired_status, m.on_loan, m.on_loan_to_from, m.consumed, m.consumed_date, m.barcode, m.asin, m.custom_field_1, m.custom_field_2, m.custom_field_3, m.media_type, m.image_hyperlink, cm.catalog_id, c.catalog_name FROM media m JOIN catalog_media cm ON cm.media_id = m.media_id JOIN catalog c ON c.catalog_id = cm.catalog_id";

        /// <summary>
        /// The items of one catalog, or of every catalog when catalogId is null, with their catalog's
        /// id and name but without their images, which are read on demand through GetImageForMediaAsync.
        /// </summary>
        public async Task<List<MediaWithCatalog>> GetMediaListAsync(int? catalogId = null)
        {
            if (catalogId == null)
                return _db.Query<MediaWithCatalog>(MediaWithCatalogSelect + " ORDER BY m.display_name");
            return _db.Query<MediaWithCatalog>(MediaWithCatalogSelect + " WHERE cm.catalog_id = ? ORDER BY m.display_name", catalogId.Value);
        }

        public async Task<List<MediaWithCatalog>> SearchMediaListAsync(string searchFor, int? catalogId, bool searchTitle, bool searchAuthor, bool searchArtist, bool searchStarring, bool searchPlatform, bool searchNotes, bool searchBarcode)
        {
            var columns = new List<string>();
            // The title flag searches both display_name and title.
            if (searchTitle) { columns.Add("m.display_name"); columns.Add("m.title"); }
            if (searchAuthor) columns.Add("m.author");
            if (searchArtist) columns.Add("m.artist");
            if (searchStarring) columns.Add("m.starring");
            if (searchPlatform) columns.Add("m.platform");
            if (searchNotes) columns.Add("m.notes");
            if (searchBarcode) columns.Add("m.barcode");
            // With no column selected, no query runs and the result is empty.
            if (!columns.Any())
                return new List<MediaWithCatalog>();

            var args = new List<object>();
            // The text matches literally: LIKE wildcards in it are escaped.
            var pattern = "%" + searchFor.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            var where = "(" + string.Join(" OR ", columns.Select(c => c + " LIKE ? ESCAPE '\\'")) + ")";
            // Each column's placeholder gets its own copy of the pattern; these come before the
            // catalog id so that the arguments follow the placeholder order.
            args.AddRange(columns.Select(c => pattern));
            if (catalogId != null)
            {
                where += " AND cm.catalog_id = ?";
                args.Add(catalogId.Value);
            }
            return _db.Query<MediaWithCatalog>(MediaWithCatalogSelect + " WHERE " + where + " ORDER BY m.display_name", args.ToArray());
        }

        public async Task<int> InsertMediaAsync(Media media, int catalogId)
        {
            // Cleared so that SQLite always assigns a fresh key, even if the record arrived with
            // one.
            media.media_id = null;
            _db.RunInTransaction(() =>
            {
                // typeof(Media) maps the object to the media table even when a MediaWithCatalog is
                // passed in.
                _db.Insert(media, typeof(Media));
                // Uses the key that Insert has just written back into media.media_id.
                _db.Insert(new CatalogMedia { catalog_id = catalogId, media_id = media.media_id.Value });
            });
            return media.media_id.Value;
        }

        /// <summary>
        /// A record without image bytes keeps the stored image.
        /// </summary>
        public async Task UpdateMediaAsync(Media media)
        {
            // Find returns null for an unknown key, and then stored?.image also gives null.
            var stored = _db.Find<Media>(media.media_id);
            // Rows from GetMediaListAsync carry no image, so without this step an update would
            // blank the stored picture.
            if (media.image == null)
                media.image = stored?.image;
            // Writes every column of the media table, matching the row by media_id.
            _db.Update(media, typeof(Media));
        }

        public async Task<byte[]> GetImageForMediaAsync(int mediaId)
        {
            // Gives null when there is no such row or its image is NULL.
            return _db.ExecuteScalar<byte[]>("SELECT image FROM media WHERE media_id = ?", mediaId);
        }

        public async Task<List<CustomFieldName>> GetCustomFieldNamesAsync()
        {
            return _db.Table<CustomFieldName>().OrderBy(x => x.field_id).ToList();
        }

        public async Task SetCustomFieldNameAsync(int fieldId, string fieldName)
        {
            _db.Execute("UPDATE custom_field_name SET field_name = ? WHERE field_id = ?", fieldName, fieldId);
        }

        public async Task Vacuum()
        {
            // VACUUM rebuilds the database file to reclaim free space; SQLite refuses it inside an
            // open transaction.
            _db.Execute("VACUUM");
        }

        public void Dispose()
        {
            // Closes the connection; the instance can't be used after this.
            _db.Dispose();
        }
    }
}
