/*
 * Declares the settings page with two start actions, backup and restore, and a picker option type
 * that pairs display text with a tag.
 */
using Xamarin.Forms;

using MyMediaCatalogXamarin.Backend;
using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Views
{
    public partial class SettingsPage : ContentPage
    {
        public enum StartActions
        {
            Backup,
            Restore
        }

        public class PickerOption
        {
            public string Text { get; set; }
            public string Tag { get; set; }
            /// <summary>
            /// Returning Text means any list or picker that shows items through ToString displays
            /// the label rather than the type name.
            /// </summary>
            public override string ToString() { return Text; }
        }
    }
}
