/*
 * The colour theme choices: Default follows the operating system.
 */
namespace MyMediaCatalogXamarin.Themes
{
    public enum ThemeEnum
    {
        Default,
        Light,
        Dark
    }
}
