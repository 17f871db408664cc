/*
 * Page that runs one factory test on a given serial port as soon as it is handed a test model, and
 * shows the progress messages, reformatted, in the deviceData label. Callers start it with
 * SetModelAndPortName and end it with UnsubscribeFactoryTestRunner, which stops the runner and
 * detaches the handler.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BEAM.DFU.Helpers;
using BEAM.FactoryTest;

using BEAM.FactoryTest.Models;
namespace BEAM.TestPages
{
    /// <summary>
    /// Interaction logic for DisplayDeviceDataPage.xaml
    /// </summary>
    public partial class DisplayDeviceDataPage : Page, INotifyPropertyChanged
    {
        private SerialPort currentSerialPort;
        private int _portNumber;
        private TestModel testModel;
        private FactoryTestRunner factoryTestRunner;
        private string _testName;

        public string TestName
        {
            set
            {
                _testName = value;
                NotifyPropertyChanged("TestName");
            }
            get { return _testName; }
        }

        public DisplayDeviceDataPage()
        {
			// The page is its own binding source, so the XAML can bind to TestName.
			this.DataContext = this;
			factoryTestRunner = new FactoryTestRunner();
            InitializeComponent();
        }

        void FactoryTestRunner_OnTestProgress(object sender, TestProgressEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // Runner events may arrive on another thread, so the handler re-invokes itself on
                // the UI thread and returns.
                this.Dispatcher.Invoke(new EventHandler<TestProgressEventArgs>(FactoryTestRunner_OnTestProgress), new[] { sender, e });
                return;
            }
			// Hyphens are dropped and a line break goes before the first B; for example "12-34B5"
			// becomes "1234", a line break, then "B5". When there is no B, or B is the first
			// character, the label keeps its old content.
			var newMessage = e.Message.Replace("-", string.Empty);		
			int nameIndex = newMessage.IndexOf("B");			
			if (nameIndex > 0)
			{
				deviceData.Content = newMessage.Insert(nameIndex, "\n");
			}						
			// After a failed step the page stops listening.
			if (e.Failed)
            {				
				factoryTestRunner.OnTestProgress -= FactoryTestRunner_OnTestProgress;				
            }
        }
        public void SetModelAndPortName(TestModel model, SerialPort serialPort, int portNumber)
        {
            TestName = model.Name;
            _portNumber = portNumber;
            currentSerialPort = serialPort;
            testModel = model;
            factoryTestRunner.OnTestProgress += FactoryTestRunner_OnTestProgress;
            factoryTestRunner.RunTest(testModel, currentSerialPort, _portNumber);     
        }       
        public void UnsubscribeFactoryTestRunner()
        {
            factoryTestRunner.StopTest();
            factoryTestRunner.OnTestProgress -= FactoryTestRunner_OnTestProgress;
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
