/*
 * Declares an empty public class in the backend namespace, with no members.
 */
namespace MyMediaCatalogXamarin.Backend
{
    public class InAppPurchaseUtilities
    {
    }
}
