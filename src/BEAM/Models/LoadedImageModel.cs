/*
 * Bindable record of one loaded image with a name, path, number and 64-bit ID; every setter stores
 * the value and raises PropertyChanged with that property's name.
 */
using System;
using System.ComponentModel;
namespace BEAM.Models
{
    public class LoadedImageModel : INotifyPropertyChanged
    {
        private string _path;
        private string _name;
        private int _number;
        private UInt64 _ID;
        /// <summary>
        /// Path starts as an empty string, while Name stays null and Number and ID start at zero
        /// until set.
        /// </summary>
        public LoadedImageModel()
        {
            _path = string.Empty;
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public string Path
        {
            get { return _path; }
            set
            {
                _path = value;
                NotifyPropertyChanged("Path");
            }

        }

        public int Number
        {
            get { return _number; }
            set
            {
                _number = value;
                NotifyPropertyChanged("Number");
            }

        }

        public UInt64 ID
        {
            get { return _ID; }
            set
            {
                _ID = value;
                NotifyPropertyChanged("ID");
            }

        }

        #region INotify
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            // The null check skips raising the event when no listener has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion        
    }
}
