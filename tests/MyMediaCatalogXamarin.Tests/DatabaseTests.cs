// The catalog database and the CSV export/import, called the way the pages call them.
using System;
using System.IO;
using System.Linq;
using MyMediaCatalogXamarin.Backend;
using Xunit;
using Db = MyMediaCatalogXamarin.Backend.CollectionKeeperProDatabase;

public class DatabaseTests
{
    static string TempDir() => Directory.CreateTempSubdirectory("db-test-").FullName;

    // SettingsPage deletes and replaces the file after a using block, so nothing may hold it open.
    static bool IsOpen(string path) => Directory.GetFiles("/proc/self/fd").Any(fd =>
    {
        // Each entry in /proc/self/fd, which exists only on Linux, is a link to a file this
        // process holds open. An entry that closes between the listing and the read throws, and it
        // counts as not a match.
        try { return new FileInfo(fd).LinkTarget == path; } catch { return false; }
    });

    /// <summary>
    /// The data is written with one connection and checked with a second, so the second block only
    /// passes if the first block's inserts and image changes reached the file.
    /// </summary>
    [Fact]
    public void CatalogsItemsSearchAndDelete()
    {
        var path = Path.Combine(TempDir(), Db.DatabaseFileName);
        int movies, books, alien;
        using (var db = new Db(path))
        {
            movies = db.InsertCatalogAsync("Movies").Result;
            books = db.InsertCatalogAsync("Books").Result;
            // The media_id of -1 is passed in, but the test later reads this item's id back from
            // the list instead of relying on that value.
            db.InsertMediaAsync(new Db.Media { media_id = -1, display_name = "Star Wars", starring = "Mark Hamill", image = new byte[] { 1, 2 } }, movies).Wait();
            alien = db.InsertMediaAsync(new Db.Media { display_name = "Alien", notes = "100% scary" }, movies).Result;
            db.InsertMediaAsync(new Db.Media { display_name = "Dune", author = "Herbert" }, books).Wait();
            db.SetCatalogImageAsync(books, new byte[] { 9 }).Wait();
            // Setting the image and then clearing it shows that null clears a catalog image, as
            // the later Null check on Books confirms.
            db.SetCatalogImageAsync(books, null).Wait();
        }
        using (var db = new Db(path))
        {
            // ToDictionary throws on a repeated key, so this relies on the two catalog names being
            // different.
            var cats = db.GetCatalogsAsync().Result.ToDictionary(c => c.catalog_name);
            Assert.Equal(2, cats["Movies"].total_records);
            Assert.Equal(1, cats["Books"].total_records);
            Assert.Null(cats["Books"].catalog_image);

            var all = db.GetMediaListAsync().Result;
            // The list comes back sorted by display name, which is why all[1] is Dune and all[2]
            // is Star Wars below.
            Assert.Equal(new[] { "Alien", "Dune", "Star Wars" }, all.Select(m => m.display_name));
            Assert.Equal(books, all[1].catalog_id);
            Assert.Equal("Books", all[1].catalog_name);
            Assert.Null(all[2].image); // the list leaves images to GetImageForMediaAsync
            Assert.Equal(new byte[] { 1, 2 }, db.GetImageForMediaAsync(all[2].media_id.Value).Result);

            string Search(string text, int? catalog) => string.Join("|", db.SearchMediaListAsync(text, catalog, true, true, true, true, true, true, true).Result.Select(m => m.display_name));
            // Searching "hamill" lowercase finds "Mark Hamill", so the match ignores case, and
            // passing the movies id limits it to that catalog. Passing null searches every
            // catalog, which is how "herbert" finds Dune.
            Assert.Equal("Star Wars", Search("hamill", movies));
            Assert.Equal("", Search("herbert", movies));
            Assert.Equal("Dune", Search("herbert", null));
            Assert.Equal("Alien", Search("100%", null));
            // If "_" were a LIKE wildcard, "0_" would match the "0%" inside "100% scary", so an
            // empty result shows that "_" and "%" are matched as plain characters.
            Assert.Equal("", Search("0_", null));

            // An update without image bytes keeps the stored image; the text changes.
            var star = all[2];
            star.image = null;
            star.notes = "edited";
            db.UpdateMediaAsync(star).Wait();
            Assert.Equal("edited", db.GetMediaListAsync(movies).Result.Single(m => m.display_name == "Star Wars").notes);
            Assert.Equal(new byte[] { 1, 2 }, db.GetImageForMediaAsync(star.media_id.Value).Result);

            var fields = db.GetCustomFieldNamesAsync().Result;
            Assert.Equal(new[] { "Custom Field 1", "Custom Field 2", "Custom Field 3" }, fields.Select(f => f.field_name));
            db.SetCustomFieldNameAsync(2, "Shelf").Wait();
            Assert.Equal("Shelf", db.GetCustomFieldNamesAsync().Result[1].field_name);

            // Deleting a catalog also removes its items, their images and their search matches, so
            // Alien's image lookup and the "hamill" search both come back empty.
            db.DeleteCatalogAsync(movies).Wait();
            Assert.Equal("Books", db.GetCatalogsAsync().Result.Single().catalog_name);
            Assert.Equal("Dune", db.GetMediaListAsync().Result.Single().display_name);
            Assert.Null(db.GetImageForMediaAsync(alien).Result);
            Assert.Equal("", Search("hamill", null));
            db.Vacuum().Wait();
            // The connection stays open after Vacuum. The check after the using block then shows
            // that disposing it releases the file.
            Assert.True(IsOpen(path));
        }
        Assert.False(IsOpen(path));
    }

    [Fact]
    public void CorruptFileIsRefusedAndReleased()
    {
        var path = Path.Combine(TempDir(), "temp.db");
        File.WriteAllText(path, "this is not a database, just some text that is long enough to have a header");
        // The test accepts a throw from either the constructor or the first query. The following
        // check shows that the failed open leaves no handle on the file.
        Assert.ThrowsAny<Exception>(() => { using (var db = new Db(path)) db.GetCatalogsAsync().Wait(); });
        Assert.False(IsOpen(path));
    }

    [Fact]
    public void CsvExportImportRoundTrip()
    {
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // On Linux, .NET takes the local application-data folder from XDG_DATA_HOME, so the
        // parameterless constructor and Db.DatabasePath resolve inside a fresh temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        try
        {
            // The notes hold quotes, a comma and a line break, which the CSV writer must quote and
            // escape. The catalog name "Films, old" and the custom field "a,b" also carry commas.
            var notes = "He said \"hi\", then\nleft";
            string csv;
            using (var db = new Db())
            {
                var films = db.InsertCatalogAsync("Films, old").Result;
                db.InsertMediaAsync(new Db.Media { display_name = "Casablanca", title = "Casablanca", notes = notes, on_loan = true, media_type = "Video" }, films).Wait();
                db.InsertMediaAsync(new Db.Media { display_name = "Dune", author = "Herbert", custom_field_3 = "a,b" }, db.InsertCatalogAsync("Books").Result).Wait();
                csv = CsvExporter.GenerateCSVFileString(db.GetMediaListAsync().Result);
            }
            // Removing the file makes the import start from an empty database, so both catalogs
            // count as newly inserted.
            File.Delete(Db.DatabasePath);

            var result = new CsvImporter().ImportCsv(new StringReader(csv)).Result;
            Assert.Equal((2, 2), (result.itemsInserted, result.catalogsInserted));
            using (var db = new Db())
            {
                var items = db.GetMediaListAsync().Result;
                Assert.Equal(notes, items[0].notes);
                Assert.True(items[0].on_loan);
                Assert.Equal("Films, old", items[0].catalog_name);
                // Casablanca had no author, and it comes back as null rather than an empty string.
                // The next line then shows that a second export reproduces the first one exactly.
                Assert.Null(items[0].author);
                Assert.Equal(csv, CsvExporter.GenerateCSVFileString(items));
                Assert.Equal(new[] { 1, 1 }, db.GetCatalogsAsync().Result.Select(c => c.total_records));
            }
            // A second import reuses the catalogs it names.
            Assert.Equal((2, 0), new CsvImporter().ImportCsv(new StringReader(csv)).Result);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }
}
