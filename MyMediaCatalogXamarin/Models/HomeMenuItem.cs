/*
 * Lists the kinds of menu entry and pairs one of them with a display title.
 */
namespace MyMediaCatalogXamarin.Models
{
    public enum MenuItemType
    {
        All_Media,
        Videos,
        Books,
        Games,
        Music,
        Other,
        Search,
        About,
        Catalogs,
        Settings,
        HelpPage,
        MakeQRCodeForWebsite
    }

    public class HomeMenuItem
    {
        public MenuItemType Id { get; set; }

        public string Title { get; set; }
    }
}
