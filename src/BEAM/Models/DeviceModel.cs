/*
 * Holds the state of one connected device for data binding: identifiers, serial port details,
 * brightness, state, a menu list and a list of tests. Only Name and Status raise PropertyChanged,
 * so views bound to them refresh on change, while the other properties, MAC included, change
 * without notice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using BEAM.FactoryTest.Models;
namespace BEAM.Models
{
    public class DeviceModel : INotifyPropertyChanged
    {
        private string _status;
        private string _name;
        /// <summary>
        /// Starts as an empty string, so MAC reads non-null before any value is set.
        /// </summary>
        private string _mac = string.Empty;
        private List<BEAMMenuItem> _menu;
        private List<TestModel> _testsList;
        public string BoardID { get; set; }
        public string SoftwareVersion { get; set; }
        public string PSN { get; set; }
        public string DSN { get; set; }
        public string PortName { get; set; }
        public int PortNumber { get; set; }
        public int Brightness { get; set; }
        public DeviceState DeviceState { get; set; }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged("Name");
            }


        }

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                NotifyPropertyChanged("Status");
            }

        }

        public string MAC
        {
            get { return _mac; }
            set
            {
                _mac = value;
            }
        }

        public List<BEAMMenuItem> BEAMMenu
        {
            get
            {
                // The list is created on first read, and again after the setter stores null, so
                // the getter never returns null.
                if (_menu == null)
                    _menu = new List<BEAMMenuItem>();

                return _menu;
            }
            set { _menu = value; }
        }


        public List<TestModel> TestsList
        {
            get
            {
                // Same lazy rule as BEAMMenu: a null field is replaced by a new empty list on
                // read.
                if (_testsList == null)
                    _testsList = new List<TestModel>();

                return _testsList;
            }
            set { _testsList = value; }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
