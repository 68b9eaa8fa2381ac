/*
 * Plain data holder with a string id, text and description.
 */
namespace MyMediaCatalogXamarin.Models
{
    public class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
