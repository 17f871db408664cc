using System;
using System.ComponentModel;

namespace BEAM.FactoryTest.Models
{
    /// <summary>
    /// One factory test from the device menu: Index is its menu number. Only TestResult raises
    /// PropertyChanged, so the list shows the result once it is set.
    /// </summary>
    public class TestModel : INotifyPropertyChanged
    {
        private TestResultEnum _testResult;
        public string Name { get; set; }
        public int Index { get; set; }

        public TestResultEnum TestResult
        {
            get { return _testResult; }
            set
            {
                _testResult = value;
                NotifyPropertyChanged("TestResult");
            }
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
