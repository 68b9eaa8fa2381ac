/*
 * Wraps a database media record as a checklist row. Title, notes and picture are read straight
 * from that record, and IsChecked raises change notifications.
 */
using MyMediaCatalogXamarin.Backend;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace MyMediaCatalogXamarin.Models
{
    public class CheckboxListItem : INotifyPropertyChanged
    {
        CollectionKeeperProDatabase.Media _media;

        public string Title { get { return _media.display_name; } }
        public string Subtitle { get { return _media.notes; } }
        public ImageSource Picture
        {
            get
            {
                // A record without image bytes gives a null picture; otherwise each read builds a
                // new ImageSource over the record's bytes.
                if (_media.image == null) return null;
                return ImageSource.FromStream(() => new MemoryStream(_media.image));
            }
        }
        /// <summary>
        /// Rows start checked.
        /// </summary>
        bool _isChecked = true;
        public bool IsChecked { get { return _isChecked; } set { _isChecked = value; OnPropertyChanged("IsChecked"); } }

        public CollectionKeeperProDatabase.Media Media { get { return _media; } }

        public event PropertyChangedEventHandler PropertyChanged;

        public CheckboxListItem(CollectionKeeperProDatabase.Media m)
        {
            _media = m;
        }

        /// <summary>
        /// CallerMemberName fills in the name when it is omitted; IsChecked passes its name
        /// explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
