/*
 * Page for a manually started factory test. SetModelAndPort loads the test and resets the view,
 * and the Start button subscribes to the runner and runs it. Progress messages appear either as a
 * pressed-state label or as appended text. Stop, Pass, Fail and UnsubscribeFactoryTestRunner all
 * go through stopTest, which halts the runner, detaches the handler and restores the buttons; Pass
 * and Fail then report the result and test index through testResultEvent.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BEAM.DFU.Helpers;
using BEAM.FactoryTest;

using BEAM.FactoryTest.Models;
namespace BEAM.TestPages
{
	/// <summary>
	/// Interaction logic for StartStopTestPage.xaml
	/// </summary>
	public partial class StartStopTestPage : Page, INotifyPropertyChanged
	{
		/// <summary>
		/// Signature of the result callback raised by the Pass and Fail buttons with the test's
		/// index; its Boolean return value is not read here.
		/// </summary>
		public delegate Boolean TestResult(TestResultEnum result, Int32 testIndex);
		public event TestResult testResultEvent;		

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

		public StartStopTestPage()
		{
			this.DataContext = this;
			factoryTestRunner = new FactoryTestRunner();
			InitializeComponent();
		}

		public void SetModelAndPort(TestModel model, SerialPort serialPort, int portNumber)
		{
			TestName = model.Name;
			_portNumber = portNumber;
			// Output from a previous test is cleared; the test itself does not start until the
			// Start button is clicked.
			tbxTestOutput.Document.Blocks.Clear();

			currentSerialPort = serialPort;
			testModel = model;
			// Indices 5 and 6 show the pressed state label instead of the text output; the checks in
			// FactoryTestRunner_OnTestProgress and stopTestButtonClick must stay in step with this one.
			if (testModel.Index == 5 || testModel.Index == 6)
			{
				activateButtonState();								
			}
			else
			{
				buttonState.Visibility = Visibility.Collapsed;
				tbxTestOutput.Visibility = Visibility.Visible;
			}
		}

		private void startTestButtonClick(object sender, RoutedEventArgs e)
		{			
			// Subscribes before RunTest so no early progress message is missed.
			factoryTestRunner.OnTestProgress += new TestProgressEventHandler(FactoryTestRunner_OnTestProgress);			
			factoryTestRunner.RunTest(testModel, currentSerialPort, _portNumber);			
			startTestButton.IsEnabled = false;
			stopTestButton.IsEnabled = true;
		}

		private void FactoryTestRunner_OnTestProgress(object sender, TestProgressEventArgs e)
		{
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new EventHandler<TestProgressEventArgs>(FactoryTestRunner_OnTestProgress), new[] { sender, e });
				return;
			}
			if (testModel.Index == 5 || testModel.Index == 6)
			{					
				// "NOT PRESSED" is tested first because it also contains "PRESSED"; other messages
				// leave the label as it is.
				if (e.Message.Contains("NOT PRESSED"))
				{					
					buttonState.Content = "NOT PRESSED";
					buttonState.Foreground = new SolidColorBrush(Colors.Red);
				}
				else if (e.Message.Contains("PRESSED"))
				{					
					buttonState.Content = "PRESSED";
					buttonState.Foreground = new SolidColorBrush(Colors.Green);
				}
			}
			else
			{
				// A carriage return is added only when the message has none, so successive
				// messages do not run together.
				tbxTestOutput.AppendText(e.Message + (e.Message.Contains("\r") ? "" : "\r"));
				tbxTestOutput.ScrollToEnd();
			}			
			if (e.Failed)
			{				
				factoryTestRunner.OnTestProgress -= FactoryTestRunner_OnTestProgress;				
			}
		}

		private void stopTestButtonClick(object sender, RoutedEventArgs e)
		{
			stopTest();
			// After stopping, indices 5 and 6 get the prompt back in place of the last pressed
			// state.
			if (testModel.Index == 5 || testModel.Index == 6)
			{
				activateButtonState();								
			}			
		}

		private void stopTest()
		{
			factoryTestRunner.StopTest();						
			factoryTestRunner.OnTestProgress -= FactoryTestRunner_OnTestProgress;
			startTestButton.IsEnabled = true;
			stopTestButton.IsEnabled = false;
		}
		
		public void UnsubscribeFactoryTestRunner()
		{
			stopTest();
			// Also clears the text output left by the test.
			tbxTestOutput.Document.Blocks.Clear();				
		}		
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		private void passTestButtonClick(object sender, RoutedEventArgs e)
		{
			stopTest();
			// Stops first so no further progress arrives after the result is reported.
			testResultEvent(TestResultEnum.Pass, testModel.Index);			
		}

		private void failTestButtonClick(object sender, RoutedEventArgs e)
		{
			stopTest();
			testResultEvent(TestResultEnum.Fail, testModel.Index);			
		}

		private void activateButtonState()
		{
			buttonState.Foreground = new SolidColorBrush(Colors.Black);
			buttonState.Content = "Press Start Test button";
			buttonState.Visibility = Visibility.Visible;
			tbxTestOutput.Visibility = Visibility.Collapsed;
		}		
	}
}
