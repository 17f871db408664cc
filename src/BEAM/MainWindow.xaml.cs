/*
 * Runs the main WPF window of a desktop tool for devices that show up either as STMicroelectronics
 * virtual COM ports or as DFU devices. The window lists these devices, updates their firmware,
 * builds and sends image sets and CFG files, runs factory tests taken from the device menu, and
 * sets brightness, MAC, PSN and DSN. WMI plug and unplug watchers, started on a background worker,
 * call the insert and removal handlers, which make list changes on the UI thread through the
 * Dispatcher. ConnectedDevices, devicesListBox and the output tabs share one order that holds both
 * COM and DFU entries, while deviceManager holds a manager only for COM entries, so list indexes
 * are mapped with NumberOfDeviceinDFUMode. Firmware updates run one device at a time, while the
 * DoingDFUUpdates and ClearDevice flags and two timers guard against re-enumeration and silent
 * devices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using BEAM.DFU;
using BEAM.DFU.Helpers;
using BEAM.FactoryTest;
using BEAM.FactoryTest.Models;
using BEAM.Managers;
using BEAM.Models;
using BEAM.TestPages;
using Microsoft.Win32;
using static BEAM.Managers.DataTransferConstants;

namespace BEAM
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Class variables

        /// <summary>
        /// Calls user32 FindWindow with a zero class pointer, so only the window title is matched;
        /// CloseMessageBox uses it to find an open "Device disconnected" box.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindowByCaption(
                IntPtr ZeroOnly, string lpWindowName);
        /// <summary>
        /// Posts a message to a window's queue and returns without waiting for the window to handle
        /// it; CloseMessageBox uses it to send WM_CLOSE.
        /// </summary>
        [DllImport("user32.Dll")]
        private static extern int PostMessage(IntPtr hWnd, UInt32 msg,
                                              int wParam, int lParam);
        /// <summary>
        /// Win32 message that asks a window to close, as if the user pressed its close button.
        /// </summary>
        private const uint WM_CLOSE = 0x0010;
        /// <summary>
        /// Ports opened by InitSerialPort while devices are switched into DFU mode. They are held
        /// in the order they were opened, not in ConnectedDevices order, and the list is emptied on
        /// every scan, at the start of btnEnterDFU_Click and when a firmware run completes.
        /// </summary>
        private List<SafeSerialPort> _serialPorts;
        /// <summary>
        /// Worker whose only job is to start the two WMI device-change watchers off the UI thread.
        /// </summary>
        private BackgroundWorker bgwDriveDetector;
        /// <summary>
        /// Five-second watchdog for an image erase; a new one is made by each delete request and it
        /// is stopped whenever the device reports erase progress.
        /// </summary>
        private Timer deleteImagesResponseTimer;
        /// <summary>
        /// Twenty-second watchdog started while a COM device loads its info; if it fires, the last
        /// added device (currentDevice) is marked as not responding and a rescan follows.
        /// </summary>
        private Timer connectionDeviceResponseTimer;
        /// <summary>
        /// Subscribed, raised and unsubscribed inside one call of getAvailableTestsButton_Click, so
        /// it stays null between calls.
        /// </summary>
        private EventHandler DeviceDetectHandler;
        #endregion

        /// <summary>
        /// The collections are created before DataContext is set so XAML bindings find them, and
        /// the USB watchers start last so their handlers never see uncreated lists or timers.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
                _serialPorts = new List<SafeSerialPort>();
                LoadedImagesList = new ObservableCollection<LoadedImageModel>();
                OpenedImagesList = new ObservableCollection<LoadedImageModel>();
                ConnectedDevices = new ObservableCollection<DeviceModel>();
                DevicesThatDontRespond = new ObservableCollection<DeviceModel>();
                DeviceTestsList = new ObservableCollection<TestModel>();
                // Needs the combo box from InitializeComponent, so it must stay after that call.
                InitializeSlideShowIntervalList();
                // Creates the connection watchdog without starting it; ScanPortsButtonClick and
                // DeviceInsertedEvent start it.
                SetConnectionDeviceResponseTimer();
                // XAML bindings resolve against the window itself, so the public collections and
                // commands below are the binding sources.
                this.DataContext = this;
                // dlg is the one file dialog for firmware; its FileName is read again when
                // programming starts and when each chained device update begins.
                dlg.Title = "Select DFU file";
                dlg.Filter = "DFU files|*.dfu|All files|*.*";
                // Results reported by the start/stop test page are written back into the test
                // lists.
                startStopDeviceTestPage.testResultEvent += StartStopDeviceTestPage_testResultEvent;
                InitializeUSBPlugUnplugEvents();
            }
            catch (Exception ex)
            {
                // Any exception while building the window is shown only as a stack trace, and
                // construction stops at that point.
                MessageBox.Show(ex.StackTrace);
            }
        }
        #region Test Task

        /// <summary>
        /// Writes a result reported by the test page into the shown test list and into the selected
        /// device's stored tests. First throws if no test has that index. OnDeviceDetectHandler
        /// puts the same TestModel objects in both lists, so both assignments usually hit one
        /// object. Always returns true.
        /// </summary>
        private bool StartStopDeviceTestPage_testResultEvent(TestResultEnum result, int testIndex)
        {
            DeviceTestsList.Where(a => a.Index == testIndex).First().TestResult = result;
            if (devicesListBox.SelectedIndex != -1)
                ConnectedDevices[devicesListBox.SelectedIndex].TestsList.Where(b => b.Index == testIndex).First().TestResult = result;
            return true;
        }
        #endregion

        #region DFU Task

        /// <summary>
        /// While true, the plug and unplug handlers return without doing anything, because devices
        /// drop off and come back during a firmware update.
        /// </summary>
        private bool DoingDFUUpdates = false;
        /// <summary>
        /// Set when a device clear is started on a device that passes FWVersionsCheck; while set,
        /// insert events are ignored and the next removal event triggers a full rescan.
        /// </summary>
        private bool ClearDevice = false;
        /// <summary>
        /// One updater per DFU or COM device, added in ConnectedDevices order by btnProgram_Click;
        /// the progress event's Index is a position in this list, which also matches the output tab
        /// order.
        /// </summary>
        private List<IFirmwareUpdate> firmwareUpdates = new List<IFirmwareUpdate>();
        /// <summary>
        /// Shared updater that only parses DFU files and enumerates DFU devices; the per-device
        /// updates use the firmwareUpdates list.
        /// </summary>
        private IFirmwareUpdate firmwareUpdate = new FirmwareUpdate(false);

        /// <summary>
        /// Lets the user pick a firmware file into dlg and checks it with ParseDFU_File. A green
        /// status and an enabled Program button mean the file parsed; red and disabled mean it did
        /// not. The vendor, product and version values filled by the parse are not used here.
        /// </summary>
        private void btnDFUImage_Click(object sender, RoutedEventArgs e)
        {
            ushort vendorId = 0;
            ushort productId = 0;
            ushort productVersionId = 0;
            // ShowDialog returns a nullable bool; only true means a file was chosen, while false
            // and null both leave the current selection.
            bool? showDialog = dlg.ShowDialog();

            if (showDialog == true)
            {
                fileNameLbl.Content = Path.GetFileName(dlg.FileName);

                if (firmwareUpdate.ParseDFU_File(dlg.FileName,
                     ref vendorId, ref productId, ref productVersionId))
                {
                    status.Fill = new SolidColorBrush(Color.FromRgb(0, 0xFF, 0));
                    btnProgram.IsEnabled = true;                }
                else
                {
                    status.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0, 0));
                    btnProgram.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Handles progress events from the device updaters, which can come from worker threads.
        /// Each event either asks the device to enter DFU mode or adds a log line to its tab. It
        /// also moves the device and overall progress bars, starts the next device when one
        /// finishes or the user agrees after a failure, and resets the UI once every device has
        /// completed.
        /// </summary>
        private void FirmwareUpdateProgressHandler(object sender, FirmwareUpdateProgressEventArgs e)
        {
            try
            {
                // Dispatcher.Invoke is synchronous, so the updater's thread waits while this
                // handler runs on the UI thread with the same arguments.
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.Invoke(new EventHandler<FirmwareUpdateProgressEventArgs>(FirmwareUpdateProgressHandler), sender, e);
                    return;
                }

                // Brings the output tab of the device being updated to the front.
                if (tcDevicesOutput.SelectedIndex != e.Index)
                {
                    tcDevicesOutput.SelectedIndex = e.Index;
                }

                if (e.Message == "enter_DFU")
                {
                    // DFU-mode devices in ConnectedDevices have no DeviceManager, so the DFU
                    // devices listed before it are subtracted to map a list index onto
                    // deviceManager. Example: with 2 DFU devices before it, list index 3 maps to
                    // deviceManager[1].
                    deviceManager[e.Index - NumberOfDeviceinDFUMode(e.Index)].EnterDFUMode();
                }
                else
                {                    
                    ((tcDevicesOutput.Items[e.Index] as TabItem).Content as RichTextBox).AppendText(e.Message + "\r");
                    ((tcDevicesOutput.Items[e.Index] as TabItem).Content as RichTextBox).ScrollToEnd();
                }

                // Device progress is truncated to a whole percent before it is shown.
                pbProgress.Value = (int)e.Percentage;

                // Devices before e.Index count as finished at 100 each, the current device adds
                // its own percent, and the total is divided by the number of devices. Example:
                // with 3 devices and device 1 at 50%, the overall value is (100 + 50) / 3 = 50.
                double overallProgress = 0;
                double sumOfAllProgress = 0;
                for (int i = 0; i <= e.Index; i++)
                {
                    if (i == e.Index)
                        sumOfAllProgress += pbProgress.Value;
                    else
                        sumOfAllProgress += 100;
                }
                overallProgress = sumOfAllProgress / firmwareUpdates.Count;

                // The separator message at 100% marks the end of one device's update, so its
                // handler is removed and later events from it are ignored.
                if (pbProgress.Value == 100)
                {
                    if(e.Message == "____________________")
                    {
                        firmwareUpdates[e.Index].OnFirmwareUpdateProgress -= FirmwareUpdateProgressHandler;

                        // After the last device, the handler waits 5 s and then rescans. Because
                        // the sender is null, the rescan itself waits another 3.5 s. Both waits
                        // block the UI thread.
                        if(e.Index +1 == firmwareUpdates.Count)
                        {
                            System.Threading.Thread.Sleep(5000);
                            ScanPortsButtonClick(null, null);
                            pbProgress.Value = 0;
                        }
                    }

                    int newIndex = 0;

                    // Updates run one device at a time: each finished device starts the next one
                    // in the list on its separator message, and only the next one gets the
                    // progress handler.
                    if (firmwareUpdates.Count > 1 && e.Message == "____________________")
                    {

                        newIndex = e.Index + 1;
                        if (newIndex < firmwareUpdates.Count)
                        {
                            firmwareUpdates[newIndex].OnFirmwareUpdateProgress += FirmwareUpdateProgressHandler;
                            DoingDFUUpdates = true;
                            // The next device gets the same firmware file that is still held in
                            // dlg.
                            firmwareUpdates[newIndex].UpdateFirmware(dlg.FileName, false, newIndex);
                        }
                    }
                }

                // A failed device turns the bar red and loses its handler. If more devices follow,
                // the user chooses whether to go on with the next one. A single device, or the
                // last one, only gets the error message.
                if (e.Failed)
                {
                    pbProgress.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                    firmwareUpdates[e.Index].OnFirmwareUpdateProgress -= FirmwareUpdateProgressHandler;

                    int newIndex = 0;
                    if (firmwareUpdates.Count > 1)
                    {
                        newIndex = e.Index + 1;
                        if (newIndex < firmwareUpdates.Count)
                        {
                            if (MessageBox.Show(e.Message + "\r\nDo you want to continue?", "Firmware update failed.", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                firmwareUpdates[newIndex].OnFirmwareUpdateProgress += FirmwareUpdateProgressHandler;
                                DoingDFUUpdates = true;
                                firmwareUpdates[newIndex].UpdateFirmware(dlg.FileName, false, newIndex);
                            }
                        }
                        else
                        {
                            MessageBox.Show(e.Message, "Firmware update failed.");
                        }
                    }
                    else
                    {
                        MessageBox.Show(e.Message, "Firmware update failed.");
                    }
                }

                // The overall value reaches exactly 100 only when the last device reports 100%.
                // Example: with 2 devices, index 1 at 100 gives (100 + 100) / 2 = 100.
                pbOveralProgress.Value = overallProgress;
                if (overallProgress == 100)
                {
                    DoingDFUUpdates = false;
                    btnProgram.IsEnabled = true;
                    btnDFUImage.IsEnabled = true;
                    _serialPorts.Clear();
                    pbOveralProgress.Value = 0;
                    pbProgress.Value = 0;
                    // Waits 3 s on the UI thread before reading the version from the rescanned
                    // device.
                    System.Threading.Thread.Sleep(3000);
                    var majorMinorVersion = "Unknown";
                    if(deviceManager.Count > 0)
                    {
                        // The version is cut at the first "-" and then kept from one character
                        // before the first ".". Example: "12.3-45" becomes "12.3" and then "2.3".
                        // A version without "-" makes Substring throw, and the catch below reports
                        // it as a failed update.
                        var swVersionWithoutBuildNumber = this.deviceManager[0].CurrentDevice.SoftwareVersion.Substring(0, this.deviceManager[0].CurrentDevice.SoftwareVersion.IndexOf("-"));
                        majorMinorVersion = swVersionWithoutBuildNumber.Substring(swVersionWithoutBuildNumber.IndexOf(".") - 1);
                    }
                    
                    System.Windows.MessageBox.Show(this,"Firmware Upgrade Complete. Version " + majorMinorVersion + ". You may disconnect your BEAM device now.", "Firmware Upgrade Complete");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Firmware update failed.");
            }
        }

        /// <summary>
        /// Builds the updater list in device order, with DFU devices flagged, and clears every
        /// output tab. It then starts only the first device; the progress handler starts the others
        /// one by one. If no firmware file has been picked yet, the file dialog opens first.
        /// </summary>
        private void btnProgram_Click(object sender, RoutedEventArgs e)
        {
            firmwareUpdates.Clear();
            for (int i = 0; i < ConnectedDevices.Count; i++)
            {
                if (ConnectedDevices[i].DeviceState == DeviceState.DFU)
                {
                    // A device already in DFU mode gets an updater built for DFU devices; a COM
                    // device gets one that is not.
                    firmwareUpdates.Add(new FirmwareUpdate(isDFUDevice: true));
                }
                else if (ConnectedDevices[i].DeviceState == DeviceState.COM)
                {
                    firmwareUpdates.Add(new FirmwareUpdate(isDFUDevice: false));
                }

                // Sets the device bar back to green, in case a failure earlier left it red.
                pbProgress.Foreground = new SolidColorBrush(Color.FromRgb(0x01, 0xD3, 0x28));
                ((tcDevicesOutput.Items[i] as TabItem).Content as RichTextBox).SelectAll();
                ((tcDevicesOutput.Items[i] as TabItem).Content as RichTextBox).Selection.Text = "\r\n";
            }

            if (ConnectedDevices.Count != 0)
            {
                // With no file chosen yet, the file dialog opens first; if it is cancelled,
                // nothing starts.
                if (string.IsNullOrEmpty(dlg.FileName))
                {
                    btnDFUImage_Click(sender, e);                  
                    if (string.IsNullOrEmpty(dlg.FileName))
                    {
                        return;
                    }
                    firmwareUpdates[0].OnFirmwareUpdateProgress += FirmwareUpdateProgressHandler;
                    DoingDFUUpdates = true;
                    firmwareUpdates[0].UpdateFirmware(dlg.FileName, false, 0);
                }
                else
                {
                    firmwareUpdates[0].OnFirmwareUpdateProgress += FirmwareUpdateProgressHandler;
                    DoingDFUUpdates = true;
                    firmwareUpdates[0].UpdateFirmware(dlg.FileName, false, 0);
                }
                // Both buttons stay disabled until the progress handler sees overall progress
                // reach 100.
                btnProgram.IsEnabled = false;
                btnDFUImage.IsEnabled = false;
            }
            else
            {
                MessageBox.Show("Please connect a device.");
            }

        }

        /// <summary>
        /// Releases every manager's port and opens a fresh port on each COM device. It then sends a
        /// carriage return to the port just opened, which is the last one in _serialPorts. A device
        /// whose port fails to open is skipped.
        /// </summary>
        private void btnEnterDFU_Click(object sender, RoutedEventArgs e)
        {
            _serialPorts.Clear();
            // The managers release their ports first, so each console can be opened here; its
            // menu comes back to port_DataReceived, which selects the DFU entry.
            foreach (var dev in this.deviceManager)
            {
                dev.Disconnect();
            }
            for (int i = 0; i < ConnectedDevices.Count; i++)
            {
                if (ConnectedDevices[i].DeviceState == DeviceState.COM && InitSerialPort(i))
                {
                    SendData("\r", _serialPorts.Count - 1);
                }
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. It waits 500 ms so the full reply can arrive and
        /// ignores replies of 10 characters or fewer. For a line containing "DFU Mode", it sends
        /// back the text before that line's first "." followed by a carriage return, then closes
        /// the port. Example: "7. DFU Mode" sends "7\r".
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            System.Threading.Thread.Sleep(500);
            string data = (sender as SafeSerialPort).ReadExisting();
            if(data.Length > 10)
            {
                var splitData = data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < splitData.Length; i++)
                {
                    if (splitData[i].Contains("DFU Mode"))
                    {
                        var pos = splitData[i].IndexOf(".");
                        // Remove with count Length - pos drops everything from the first "." to
                        // the end of the line.
                        var command = splitData[i].Remove(pos, splitData[i].Length - pos);

                        SendData(sender as SafeSerialPort, command + "\r", 0);
                        System.Threading.Thread.Sleep(500);                        
                        try
                        {
                            (sender as SafeSerialPort).Close();
                        }catch{}                       
                    }
                }
            }
        }

        /// <summary>
        /// Opens the port at position idx in _serialPorts if it is closed, then writes the text.
        /// </summary>
        private void SendData(string input, int idx)
        {
            if (!_serialPorts[idx].IsOpen) _serialPorts[idx].Open();
            _serialPorts[idx].Write(input);
        }

        /// <summary>
        /// Opens the given port if it is closed, then writes the text to it.
        /// </summary>
        private void SendData(SafeSerialPort port, string input, int idx)
        {
            if (!port.IsOpen) port.Open();
            port.Write(input);
        }

        /// <summary>
        /// Opens a 9600-baud, 8 data bit, no parity, one stop bit port on the COM name taken from
        /// the device's list name, and adds it to _serialPorts. On any failure it shows the stack
        /// trace and returns false, so the caller sends nothing.
        /// </summary>
        private bool InitSerialPort(int idx)
        {
            try
            {
                var serialPort = new SafeSerialPort(
                   GetDeviceName(ConnectedDevices[idx].Name), 9600, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };

                // The handler is attached before Open, so the menu sent in reply to the first
                // carriage return is not missed.
                serialPort.DataReceived += new
                    SerialDataReceivedEventHandler(port_DataReceived);


                serialPort.Open();
                _serialPorts.Add(serialPort);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.StackTrace);
                return false;
            }
        }
        #endregion

        #region MainTasks

        private ObservableCollection<LoadedImageModel> loadedImagesList;
        private ObservableCollection<LoadedImageModel> openedImagesList;
        /// <summary>
        /// Tests parsed from the selected device's menu, held until OnDeviceDetectHandler copies
        /// them into the device and the shown list.
        /// </summary>
        private List<TestModel> tempTestsList = new List<TestModel>();
        /// <summary>
        /// One shared page for MAC Address tests, given a new model and port on each selection.
        /// </summary>
        private DisplayDeviceDataPage enterMACAddressPage = new DisplayDeviceDataPage();
        /// <summary>
        /// One shared page for all other tests; its result event is wired once in the constructor.
        /// </summary>
        private StartStopTestPage startStopDeviceTestPage = new StartStopTestPage();
        /// <summary>
        /// Replaced with a fresh manager for each image transfer.
        /// </summary>
        private ContentPreloadingManager transferManager = new ContentPreloadingManager();
        public delegate void AddListItem(string myString);
        public AddListItem myDelegate;
        /// <summary>
        /// These properties raise no change notification. The UI follows the collections that the
        /// constructor creates, so replacing a collection through a setter would not reach bindings
        /// already made.
        /// </summary>
        public ObservableCollection<LoadedImageModel> LoadedImagesList
        {
            get { return loadedImagesList; }
            set { loadedImagesList = value; }
        }

        /// <summary>
        /// After a CFG file is opened this holds the same objects as LoadedImagesList, so
        /// EditImage's path change shows in both.
        /// </summary>
        public ObservableCollection<LoadedImageModel> OpenedImagesList
        {
            get { return openedImagesList; }
            set { openedImagesList = value; }
        }

        private ObservableCollection<DeviceModel> connectedDevices;
        private ObservableCollection<DeviceModel> devicesThatDontRespond;
        private ObservableCollection<TestModel> deviceTestsList;
        private List<SlideShowIntervalModel> slideShowIntervalList;
        /// <summary>
        /// Holds COM and DFU entries in the same order as devicesListBox and tcDevicesOutput,
        /// because each entry and its tab are always added together. Use NumberOfDeviceinDFUMode
        /// before indexing deviceManager with a position from this list.
        /// </summary>
        public ObservableCollection<DeviceModel> ConnectedDevices
        {
            get { return connectedDevices; }
            set { connectedDevices = value; }
        }
        /// <summary>
        /// Ports whose device did not finish loading within 20 s. Scans and insert events skip
        /// these ports until a removal event finds the port gone.
        /// </summary>
        public ObservableCollection<DeviceModel> DevicesThatDontRespond
        {
            get { return devicesThatDontRespond; }
            set { devicesThatDontRespond = value; }
        }
        public ObservableCollection<TestModel> DeviceTestsList
        {
            get { return deviceTestsList; }
            set
            {
                deviceTestsList = value;
            }
        }

        public List<SlideShowIntervalModel> SlideShowIntervalList
        {
            get { return slideShowIntervalList; }
            set { slideShowIntervalList = value; }
        }


        private ICommand _uploadImageCommand;
        /// <summary>
        /// Each command is created on first read and reused; the binding's int parameter is the
        /// image index passed to UploadImage.
        /// </summary>
        public ICommand UploadImageCommand
        {
            get
            {
                if (_uploadImageCommand == null)
                {
                    _uploadImageCommand = new RelayCommand<int>((param) => this.UploadImage(param));
                }

                return _uploadImageCommand;
            }
        }

        private ICommand _editImageCommand;
        public ICommand EditImageCommand
        {
            get
            {
                if (_editImageCommand == null)
                {
                    // Passes the bound int parameter as the OpenedImagesList index to EditImage.
                    _editImageCommand = new RelayCommand<int>((param) => this.EditImage(param));
                }

                return _editImageCommand;
            }
        }

        private ICommand _selectTestButtonCommand;
        public ICommand SelectTestButtonCommand
        {
            get
            {
                if (_selectTestButtonCommand == null)
                {
                    // The bound int parameter is the test's menu Index, not its position in the
                    // list.
                    _selectTestButtonCommand = new RelayCommand<int>((param) => this.SelectTest(param));
                }

                return _selectTestButtonCommand;
            }
        }

        Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
        /// <summary>
        /// Used here only to detach TransferManager_OnTransferProgress after a failed transfer.
        /// </summary>
        FactoryTestRunner factoryTestRunner = new FactoryTestRunner();
        /// <summary>
        /// One manager per COM device, in ConnectedDevices order with DFU entries skipped. A rescan
        /// replaces the list with a new one.
        /// </summary>
        List<DeviceManager> deviceManager = new List<DeviceManager>();
        /// <summary>
        /// The most recently added COM device; the connection watchdog marks this device as not
        /// responding when it fires.
        /// </summary>
        DeviceModel currentDevice = new DeviceModel();
        /// <summary>
        /// Text-input guard: Handled is set when the typed text has any non-digit, which blocks
        /// that input.
        /// </summary>
        private void NumberValidatorTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Clears the image list and adds the number of placeholder entries typed in the count box.
        /// Example: "3" gives image0, image1 and image2, numbered 0 to 2. Text that is not a number
        /// makes Convert.ToInt32 throw. The slide show ID goes back to "0" and the transfer log is
        /// cleared.
        /// </summary>
        private void CreateButtonClick(object sender, RoutedEventArgs e)
        {
            LoadedImagesList.Clear();
            slideShowIDTbx.Text = "0";
            tbxImageTransfer.Document.Blocks.Clear();
            for (int i = 0; i < Convert.ToInt32(countOfImagesTextBox.Text); i++)
            {
                LoadedImagesList.Add(new LoadedImageModel
                {
                    Number = i,
                    Name = "image" + i,
                });
            }
        }

        /// <summary>
        /// Writes the current image set to a CFG file only after CheckIfImagesIsUploaded accepts
        /// it, and passes along the slide show ID text and the selected interval in seconds.
        /// </summary>
        private void saveCFGFileButtonClick(object sender, RoutedEventArgs e)
        {
            if (CheckIfImagesIsUploaded())
            {
                SaveFileDialog saveFile = new SaveFileDialog();
                // The selected interval is read before the dialog opens; with no selection,
                // slideShowInterval is null and ItemValue throws.
                var slideShowInterval = (SlideShowIntervalModel)slideShowIntervalCmbBx.SelectedItem;
                saveFile.Filter = "CFG Files (*.cfg)|*.cfg";

                bool? showDialog = saveFile.ShowDialog();

                if (showDialog == true)
                {
                    CFGFileManager.CreateAndSaveCFGFile(saveFile.FileName, LoadedImagesList, slideShowIDTbx.Text,slideShowInterval.ItemValue);
                }
            }
            else
            {
                MessageBox.Show("Please upload images and enter all ID's");
            }
        }

        /// <summary>
        /// Picks a JPEG for the image at index in LoadedImagesList; the entry's name and path
        /// change only if the file is exactly 400x400.
        /// </summary>
        public void UploadImage(int index)
        {
            Microsoft.Win32.OpenFileDialog openFile = new Microsoft.Win32.OpenFileDialog();
            openFile.Filter = "JPEG Files (*.jpg)|*.jpg";

            bool? showDialog = openFile.ShowDialog();

            if (showDialog == true)
            {
                // Only 400x400 images are accepted. The bitmap is disposed so the file is not
                // kept open.
                using (var img = new System.Drawing.Bitmap(openFile.FileName))
                {
                    if (img.Width != 400 || img.Height != 400)
                    {
                        MessageBox.Show("Image size must be 400x400");
                        return;
                    }
                }
                LoadedImagesList[index].Name = Path.GetFileName(openFile.FileName);
                LoadedImagesList[index].Path = openFile.FileName;
            }
        }

        /// <summary>
        /// Loads a CFG file into both image lists as shared objects. The slide show ID and interval
        /// are read from CFGFileManager only after OpenCFGFile has run, and the count box and mode
        /// buttons are updated to match.
        /// </summary>
        private void openCFGFileButtonClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFile = new Microsoft.Win32.OpenFileDialog();
            openFile.Filter = "CFG Files (*.cfg)|*.cfg";

            bool? showDialog = openFile.ShowDialog();

            if (showDialog == true)
            {
                LoadedImagesList.Clear();
                OpenedImagesList.Clear();
                foreach (var observableImages in CFGFileManager.OpenCFGFile(openFile.FileName))
                {
                    LoadedImagesList.Add(observableImages);
                    OpenedImagesList.Add(observableImages);
                }
                // The count box is kept equal to the number of loaded images.
                countOfImagesTextBox.Text = LoadedImagesList.Count.ToString();
                slideShowIDTbx.Text = CFGFileManager.ReadSlideShowIDFromFile();
                slideShowIntervalCmbBx.SelectedValue = CFGFileManager.ReadSlideShowIntervalFromFile();
                // An ID of "0" selects single-JPEG mode and any other value selects slide show
                // mode, the same rule ChangeLoadingImageMode applies when JPEG mode forces the ID
                // to "0".
                if (slideShowIDTbx.Text == "0")
                {
                    JPEGRadioButton.IsChecked = true;
                }
                else
                {
                    SlideShowRadioButton.IsChecked = true;
                }
                tbxImageTransfer.Document.Blocks.Clear();
            }
        }

        /// <summary>
        /// Sets a new PNG path on the entry at index in OpenedImagesList; that list is filled only
        /// by openCFGFileButtonClick.
        /// </summary>
        public void EditImage(int index)
        {
            Microsoft.Win32.OpenFileDialog openFile = new Microsoft.Win32.OpenFileDialog();
            openFile.Filter = "PNG Files (*.png)|*.png";

            bool? showDialog = openFile.ShowDialog();

            if (showDialog == true)
            {
                OpenedImagesList[index].Path = openFile.FileName;
            }
        }

        #endregion

        #region Test Task

        /// <summary>
        /// Shows the page for a chosen test of the selected device. Both pages are first detached
        /// from the test runner so that only the page about to be shown reacts. The page gets the
        /// device manager's open serial port and the device's port number. Only COM devices can be
        /// used, since DFU devices have no manager.
        /// </summary>
        public void SelectTest(int testIndex)
        {
            if (devicesListBox.SelectedIndex >= 0)
            {
                startStopDeviceTestPage.UnsubscribeFactoryTestRunner();
                enterMACAddressPage.UnsubscribeFactoryTestRunner();
                if (testPagesFrame.Visibility == Visibility.Collapsed)
                {
                    testPagesFrame.Visibility = Visibility.Visible;
                }

                // First throws if the shown list has no test with this index.
                TestModel chosenTest = DeviceTestsList.Where(x => x.Index == testIndex).First();
                // MAC address tests have their own page, which shows the device's answer and runs
                // the test on the DeviceManager's open port as soon as it is given.
                if (chosenTest.Name.Contains("MAC Address"))
                {
                    enterMACAddressPage.SetModelAndPortName(chosenTest, this.deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].SerialPort, deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].CurrentDevice.PortNumber);
                    this.testPagesFrame.NavigationService.Navigate(enterMACAddressPage);
                }
                else
                {
                    startStopDeviceTestPage.SetModelAndPort(chosenTest, this.deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].SerialPort, deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].CurrentDevice.PortNumber);
                    this.testPagesFrame.NavigationService.Navigate(startStopDeviceTestPage);
                }
            }
            else
            {
                MessageBox.Show("Please select device");
            }
        }

        /// <summary>
        /// Rebuilds the device list from scratch: it disconnects all managers, clears tabs and
        /// lists, drops ports marked as not responding, and adds DFU devices. It then connects only
        /// the first remaining COM port. Once that device finishes loading, DevMan_LoadDataComplete
        /// runs the insert scan, which adds the other ports. A null sender, used when the call
        /// comes from code, adds a 3.5 s wait.
        /// </summary>
        private void ScanPortsButtonClick(object sender, RoutedEventArgs e)
        {
            // Turns the device-info buttons back on, because a DFU selection may have turned them
            // off.
            DisableEnableButtonsOnDeviceInfoTab(true);
            tcDevicesOutput.Items.Clear();
            foreach (var dev in this.deviceManager)
            {
                dev.Disconnect();
            }

            if (sender == null)
                System.Threading.Thread.Sleep(3500);

            this.ConnectedDevices.Clear();
            DefaultValuesForDeviceInfoTab();
            _serialPorts.Clear();
            // A new list is made rather than cleared, so code still holding the old list keeps the
            // disconnected managers.
            this.deviceManager = new List<DeviceManager>();
            try
            {
                var comPortsNameList = ConnectedDevicesList();
                // When a port is removed the loop index steps back, so the port that moved into
                // its place is also checked.
                if (DevicesThatDontRespond.Count > 0 && comPortsNameList.Count > 0)
                {
                    for (int i = 0; i < comPortsNameList.Count; i++)
                    {
                        var model = DevicesThatDontRespond.Where(a => a.PortName == comPortsNameList[i]).FirstOrDefault();
                        if (model != null)
                        {
                            comPortsNameList.Remove(comPortsNameList[i]);
                            i--;
                        }
                    }
                }

                AddDFUDevicesToList();

                if (comPortsNameList.Count > 0)
                {
                    
                    // The name must end in "(COMn)" because GetDeviceName strips the last word's
                    // first and last character. PortNumber drops the "COM" prefix: "COM12" gives
                    // 12.
                    var name = "BEAM (" + comPortsNameList[0] + ")";
                    var connectedDeviceModel = new DeviceModel
                    {
                        Name = name,
                        PortName = comPortsNameList[0],
                        PortNumber = Convert.ToInt16(comPortsNameList[0].Remove(0, 3)),
                        DeviceState = DeviceState.COM
                    };
                    DeviceManager deviceMng = new DeviceManager();
                    currentDevice = connectedDeviceModel;
                    // The status handler is attached before UpdateDeviceInfo starts, so no status
                    // event is missed.
                    deviceMng.OnDeviceStatusUpdate += DeviceManager_OnDeviceStatusUpdate;
                    ConnectedDevices.Add(connectedDeviceModel);
                    AddTab(connectedDeviceModel.PortName);
                    if (!processingBorder.IsVisible)
                    {
                        processingLbl.Content = "Connecting...";
                        processingBorder.Visibility = Visibility.Visible;
                    }
                    if (devicesListBox.SelectedIndex < 0 && ConnectedDevices.Count > 0)
                    {
                        devicesListBox.SelectedIndex = 0;
                    }
                    // If the device has not reported its MAC within 20 s, the watchdog marks it as
                    // not responding and scans again.
                    connectionDeviceResponseTimer.Start();

                    deviceMng.UpdateDeviceInfo(connectedDeviceModel);
                    deviceMng.LoadDataComplete += DevMan_LoadDataComplete;
                    deviceManager.Add(deviceMng);
                }
            }
            catch (ManagementException)
            {
                MessageBox.Show("Scan Error");
            }
        }

        /// <summary>
        /// Runs when a device manager finishes loading. It calls the insert handler to pick up COM
        /// ports that do not have a manager yet, then detaches itself so each manager triggers this
        /// only once.
        /// </summary>
        private void DevMan_LoadDataComplete(object sender, EventArgs e)
        {
            DeviceInsertedEvent(null, null);
            var dev = sender as DeviceManager;
            dev.LoadDataComplete -= DevMan_LoadDataComplete;
        }

        /// <summary>
        /// With a DeviceManager as sender, it handles a status report: a connection error removes
        /// that device and its tab, and once no COM device is waiting for its MAC the overlay hides
        /// and the watchdog stops. With a null sender it is a manual refresh. Either way the info
        /// panel shows the selected device, or is reset when nothing is selected.
        /// </summary>
        private void DeviceManager_OnDeviceStatusUpdate(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(DeviceManager_OnDeviceStatusUpdate), sender, e);
                return;
            }
            if (sender != null)
            {
                var deviceMngNew = sender as DeviceManager;
                if (deviceMngNew.DeviceConnectionError)
                {
                    var dev = ConnectedDevices.Where(a => a.PortName == deviceMngNew.CurrentDevice.PortName).FirstOrDefault();
                    if (dev != null)
                    {
                        ConnectedDevices.Remove(dev);
                        RemoveUpdateDeviceTab(dev.PortName);
                    }
                }
                // An empty MAC on a COM device means its info has not loaded yet, so the
                // "Connecting..." overlay stays up.
                var device = ConnectedDevices.Where(a => string.IsNullOrEmpty(a.MAC) && a.DeviceState == DeviceState.COM).FirstOrDefault();
                if(device == null)
                {
                    processingBorder.Visibility = Visibility.Collapsed;
                    connectionDeviceResponseTimer.Stop();
                }
            }

            if (devicesListBox.SelectedIndex != -1)
            {
                DeviceModel selectedDevice = ConnectedDevices[devicesListBox.SelectedIndex];
                boardIdValue.Content = selectedDevice.BoardID;
                firmwareVersionValue.Content = selectedDevice.SoftwareVersion;
                lblMACAddress.Text = selectedDevice.MAC;
                PSNValue.Text = selectedDevice.PSN;
                DSNValue.Text = selectedDevice.DSN;
                brightnessSlider.Value = selectedDevice.Brightness;
                // Tests load automatically the first time a device shows, while the shown list is
                // still empty.
                if (DeviceTestsList.Count == 0)
                {
                    getAvailableTestsButton_Click(null, null);
                }
            }
            else
            {
                // Only manual refreshes warn about a missing selection; status events from devices
                // reset the panel without a prompt.
                if (sender == null)
                    MessageBox.Show("Select connected device");
                boardIdValue.Content = "";
                firmwareVersionValue.Content = "";
                lblMACAddress.Text = "";
                PSNValue.Text = "";
                DSNValue.Text = "";
                brightnessSlider.Value = 90;
            }
        }

        /// <summary>
        /// Adds an output tab at the end, named after the port and holding a read-only scrolling
        /// log. Tabs are added together with their ConnectedDevices entries so their positions
        /// match. Each call selects the first tab again.
        /// </summary>
        private void AddTab(string tabName)
        {
            TabItem ti = new TabItem();
            ti.Header = tabName;
            RichTextBox content = new RichTextBox();
            content.IsReadOnly = true;
            content.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            ti.Content = content;

            tcDevicesOutput.Items.Insert(tcDevicesOutput.Items.Count, ti);
            tcDevicesOutput.SelectedIndex = 0;
        }

        /// <summary>
        /// Takes the last word of a name like "BEAM (COM5)" and strips its first and last
        /// characters, giving "COM5".
        /// </summary>
        private string GetDeviceName(string fullName)
        {
            string[] words = fullName.Split(' ');
            string port = words[words.Length - 1];
            port = port.Remove(0, 1);
            return port.Remove(port.Length - 1, 1);
        }

        /// <summary>
        /// Sends the loaded image set to the selected device, with an empty slide show ID read as
        /// "0". It checks the set and limits slide shows to 10 images. With several devices listed
        /// a selection is required; with one device, deviceManager[0] is used. If no interval is
        /// selected, uploadInterval is null and reading ItemValue throws. Progress comes back
        /// through TransferManager_OnTransferProgress.
        /// </summary>
        private void transferImageSetButton_Click(object sender, RoutedEventArgs e)
        {
            tbxImageTransfer.Document.Blocks.Clear();

            string slideShowID = slideShowIDTbx.Text;
            var uploadInterval = (SlideShowIntervalModel)slideShowIntervalCmbBx.SelectedItem;
            if(string.IsNullOrEmpty(slideShowID))
            {
                slideShowID = "0";
            }
            if (CheckIfImagesIsUploaded())
            {
                if (SlideShowRadioButton.IsChecked == true && LoadedImagesList.Count > 10)
                {
                    MessageBox.Show("Slide show can't contain more than 10 images of");
                    return;
                }
                if(devicesListBox.Items.Count > 1)
                {
                    if (devicesListBox.SelectedIndex != -1)
                    {
                        // Locks the tab's buttons, the device list and scanning, so neither the
                        // device nor the image list changes during the transfer.
                        DisableEnableButtonsOnCreateCfgFileTab(false);
                        // A new manager each time, so handlers from an earlier transfer do not
                        // stay attached.
                        this.transferManager = new ContentPreloadingManager();
                        this.transferManager.OnTransferProgress += TransferManager_OnTransferProgress;
                        this.transferManager.TransferImage(
                            LoadedImagesList.ToList(),
                            deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].SerialPort,
                            deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].CurrentDevice.PortNumber,
                            GetTypeOfContentLoading(),
                            Convert.ToUInt64(slideShowID),
                            uploadInterval.ItemValue
                            );
                    }
                    else
                    {
                        MessageBox.Show("Select connected device");
                    }
                }
                else if (devicesListBox.Items.Count == 1)
                {
                    DisableEnableButtonsOnCreateCfgFileTab(false);
                    this.transferManager = new ContentPreloadingManager();
                    this.transferManager.OnTransferProgress += TransferManager_OnTransferProgress;
                    this.transferManager.TransferImage(
                        LoadedImagesList.ToList(),
                        deviceManager[0].SerialPort,
                        deviceManager[0].CurrentDevice.PortNumber,
                        GetTypeOfContentLoading(),
                        Convert.ToUInt64(slideShowID),
                        uploadInterval.ItemValue
                        );
                }
            }
            else
            {
                MessageBox.Show("Please upload images and enter all ID's");
            }
        }

        /// <summary>
        /// Shows transfer progress on the UI thread, using e.Test.Index as the percent for the bar.
        /// A line break is added unless the message already has one. When the index is 100 and the
        /// message is exactly "Completed successful", the form resets; the buttons come back only
        /// if images were still loaded. On failure the bar resets and the buttons come back.
        /// </summary>
        private void TransferManager_OnTransferProgress(object sender, FactoryTest.Models.TestProgressEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<FactoryTest.Models.TestProgressEventArgs>(TransferManager_OnTransferProgress), sender, e);
                return;
            }

            tbxImageTransfer.AppendText(e.Message +(e.Message.Contains("\r")?"":"\r"));
            tbxImageTransfer.ScrollToEnd();
            pbImageTransfer.Value = e.Test.Index;
            if (e.Test.Index == 100 && e.Message == "Completed successful")
            {
                pbImageTransfer.Value = 0;
                countOfImagesTextBox.Text = "1";
                slideShowIDTbx.Text = "0";
                if (LoadedImagesList.Count > 0)
                {
                    LoadedImagesList.Clear();
                    DisableEnableButtonsOnCreateCfgFileTab(true);
                }
            }

            if (e.Failed)
            {
                this.pbImageTransfer.Value = 0;
                factoryTestRunner.OnTestProgress -= this.TransferManager_OnTransferProgress;
                DisableEnableButtonsOnCreateCfgFileTab(true);
            }
        }

        /// <summary>
        /// Rebuilds the tests of the selected device from its menu. Items are kept if their name
        /// contains "Test" or "Display" and contains neither "DFU Mode" nor "&gt;". Each item's
        /// number becomes the test's Index. The list is then published through DeviceDetectHandler,
        /// which is raised synchronously and detached afterwards.
        /// </summary>
        private void getAvailableTestsButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceTestsList.Clear();
            tempTestsList.Clear();
            startStopDeviceTestPage.UnsubscribeFactoryTestRunner();
            // Hides the test page, since the test it showed may not be in the rebuilt list.
            testPagesFrame.Visibility = Visibility.Collapsed;
            
            try
            {
                if (devicesListBox.SelectedIndex != -1)
                {
                    DeviceDetectHandler += new EventHandler(this.OnDeviceDetectHandler);

                    for (int i = 0; i < ConnectedDevices[devicesListBox.SelectedIndex].BEAMMenu.Count; i++)
                    {

                        if (!ConnectedDevices[devicesListBox.SelectedIndex].BEAMMenu[i].ItemName.Contains("DFU Mode") && !ConnectedDevices[devicesListBox.SelectedIndex].BEAMMenu[i].ItemName.Contains(">")
                            && (ConnectedDevices[devicesListBox.SelectedIndex].BEAMMenu[i].ItemName.Contains("Test") || ConnectedDevices[devicesListBox.SelectedIndex].BEAMMenu[i].ItemName.Contains("Display")))
                        {
                            tempTestsList.Add(new TestModel()
                            {
                                Name = ConnectedDevices[devicesListBox.SelectedIndex].BEAMMenu[i].ItemName,
                                Index = Convert.ToInt32(ConnectedDevices[devicesListBox.SelectedIndex].BEAMMenu[i].ItemNumber),

                            });
                        }
                    }

                    if (DeviceDetectHandler != null)
                    {
                        DeviceDetectHandler(null, new EventArgs());
                    }
                    // Removing a new delegate instance works because delegates to the same method
                    // and target compare equal.
                    DeviceDetectHandler -= new EventHandler(this.OnDeviceDetectHandler);
                }
                else
                {
                    if (devicesListBox.Items.Count > 0)
                        MessageBox.Show("Select connected device");
                    else
                        MessageBox.Show("Please connect a device");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Publishes the parsed tests. The first time for a device, they are copied into both the
        /// device's TestsList and the shown list. Later the device's stored TestsList is shown
        /// instead, so results already recorded stay when the user switches between devices. Both
        /// lists hold the same objects.
        /// </summary>
        private void OnDeviceDetectHandler(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(OnDeviceDetectHandler), sender, e);
                return;
            }
            getAvailableTestsButton.IsEnabled = true;
            DeviceTestsList.Clear();
            if (devicesListBox.SelectedIndex != -1)
            {
                if (ConnectedDevices[devicesListBox.SelectedIndex].TestsList.Count <= 0)
                {
                    foreach (TestModel element in tempTestsList)
                    {
                        ConnectedDevices[devicesListBox.SelectedIndex].TestsList.Add(element);
                        DeviceTestsList.Add(element);
                    }
                }
                else
                {
                    foreach (TestModel element in ConnectedDevices[devicesListBox.SelectedIndex].TestsList)
                    {
                        DeviceTestsList.Add(element);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the shown test results as a text file: a PSN line, a DSN line (each "null" when
        /// empty), a blank line, then one "Name: Result" line per test. The default file name is
        /// "BEAM_" plus the MAC with ":" turned into "_", then "_month_day_year". Example: MAC
        /// "01:02:03" gives "BEAM_01_02_03_" followed by the date.
        /// </summary>
        private void saveTestResultButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DeviceTestsList.Count() > 0)
                {
                    Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                    string resultFileContent = string.Empty;
                    dialog.Filter = "TXT Files (*.txt)|*.txt";
                    DateTime date = DateTime.Now;
                    // Throws if no device is selected or MAC is null; the catch below shows why.
                    dialog.FileName = "BEAM_" + ConnectedDevices[devicesListBox.SelectedIndex].MAC.Replace(":", "_") + date.ToString("_MM_dd_yyyy");
                    // Show save file dialog box
                    bool? result = dialog.ShowDialog();

                    // Process save file dialog box results
                    if (result == true)
                    {
                        foreach (TestModel t in DeviceTestsList)
                        {
                            // Leading non-letter characters, such as the menu number, are stripped
                            // from the test name. A name with no letters gives -1, Remove throws,
                            // and the catch shows it.
                            int index = t.Name.ToList<char>().FindIndex(c => char.IsLetter(c));
                            resultFileContent += t.Name.Remove(0, index) + ": " + t.TestResult + Environment.NewLine;
                        }

                        StreamWriter sw = new StreamWriter(dialog.FileName);

                        if ((!string.IsNullOrEmpty(ConnectedDevices[devicesListBox.SelectedIndex].PSN)))
                            sw.WriteLine("PSN: " + ConnectedDevices[devicesListBox.SelectedIndex].PSN);
                        else
                            sw.WriteLine("PSN: null");

                        if ((!string.IsNullOrEmpty(ConnectedDevices[devicesListBox.SelectedIndex].DSN)))
                            sw.WriteLine("DSN: " + ConnectedDevices[devicesListBox.SelectedIndex].DSN);
                        else
                            sw.WriteLine("DSN: null");

                        sw.WriteLine();
                        sw.WriteLine(resultFileContent);
                        //Close the file
                        sw.Close();
                    }
                }
                else
                {
                    MessageBox.Show("No available tests to save");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// A null sender makes the refresh warn when no device is selected.
        /// </summary>
        private void btnGetDeviceInfo_Click(object sender, RoutedEventArgs e)
        {
            DeviceManager_OnDeviceStatusUpdate(null, null);
        }

        /// <summary>
        /// On a new selection it reloads tests, refreshes the info panel and clears the transfer
        /// log. A DFU device can only be updated, so the CFG and factory tabs and the info buttons
        /// are disabled and the update tab is selected.
        /// </summary>
        private void devicesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1)
            {
                getAvailableTestsButton_Click(null, null);
                DeviceManager_OnDeviceStatusUpdate(null, null);
                tbxImageTransfer.Document.Blocks.Clear();
                if (ConnectedDevices[devicesListBox.SelectedIndex].DeviceState == DeviceState.DFU)
                {
                    createCFGTab.IsEnabled = false;
                    factoryTestTab.IsEnabled = false;
                    updateFWTab.IsSelected = true;
                    DisableEnableButtonsOnDeviceInfoTab(false);
                }
                else
                {
                    createCFGTab.IsEnabled = true;
                    factoryTestTab.IsEnabled = true;
                    DisableEnableButtonsOnDeviceInfoTab(true);
                }
            }
        }

        /// <summary>
        /// Handles erase progress on the UI thread. A string[] sender holds reply lines, and a
        /// string sender is a final message. A "Slot" line takes its slot from the second word and
        /// an "Erasing" line from the third. The bar shows slot - 15, so a line whose slot word is
        /// 40 shows 25. Slot 127 ends the erase. Any exception is ignored.
        /// </summary>
        private void OnDeleteStatusUpdateHandler(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(OnDeleteStatusUpdateHandler), sender, e);
                return;
            }
            try
            {

                string outputMessage = "";
                if (!(sender is string))
                {
                    // Each batch of lines re-arms the 5 s watchdog; a batch with a progress line
                    // stops it again, so only a batch with no progress can let it fire.
                    deleteImagesResponseTimer.Start();
                    string[] receivedData = (string[])sender;
                    foreach (string message in receivedData)
                    {
                        if (message.StartsWith("Slot"))
                        {
                            deleteImagesResponseTimer.Stop();
                            outputMessage = message + "\r";
                            string[] data = message.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            int slotNumber = Convert.ToInt32(data[1]);
                            pbDeleteImage.Value = slotNumber - 15;

                            // Slot 127 is taken as the last slot: the handler is detached, the
                            // port is released and the tab's buttons come back.
                            if (slotNumber == 127)
                            {
                                outputMessage += "\rErase completed\n";
                                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].DeleteStatusUpdateHandler -= OnDeleteStatusUpdateHandler;
                                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].Disconnect();
                                DisableEnableButtonsOnCreateCfgFileTab(true);
                                pbDeleteImage.Value = 0;
                            }

                            tbxImageTransfer.AppendText(outputMessage);
                            tbxImageTransfer.ScrollToEnd();
                        }
                        else if (message.StartsWith("Erasing"))
                        {
                            deleteImagesResponseTimer.Stop();
                            outputMessage = message + "\r";
                            string[] data = message.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            int slotNumber = Convert.ToInt32(data[2]);
                            pbDeleteImage.Value = slotNumber - 15;

                            if (slotNumber == 127)
                            {
                                outputMessage += "\rErase completed";
                                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].DeleteStatusUpdateHandler -= OnDeleteStatusUpdateHandler;
                                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].Disconnect();
                                DisableEnableButtonsOnCreateCfgFileTab(true);
                                pbDeleteImage.Value = 0;
                            }

                            tbxImageTransfer.AppendText(outputMessage);
                            tbxImageTransfer.ScrollToEnd();
                        }
                    }
                }
                else
                {
                    // A plain string is a final message from the manager, so the watchdog stops
                    // and the text is only logged.
                    deleteImagesResponseTimer.Stop();
                    outputMessage = (string)sender;
                    tbxImageTransfer.AppendText(outputMessage);
                    tbxImageTransfer.ScrollToEnd();
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Starts erasing all images on the selected COM device. The tab is locked, a new 5 s
        /// watchdog starts, and the progress handler is attached before DeleteImages is called, so
        /// the first replies are not missed.
        /// </summary>
        private void deleteAllImages_Click(object sender, RoutedEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1)
            {
                tbxImageTransfer.Document.Blocks.Clear();
                DisableEnableButtonsOnCreateCfgFileTab(false);
                SetDeleteImagesResponseTimer();
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].DeleteStatusUpdateHandler += OnDeleteStatusUpdateHandler;
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].DeleteImages();
            }
            else
            {
                if (devicesListBox.Items.Count > 0)
                    MessageBox.Show("Select connected device");
                else
                    MessageBox.Show("Please connect a device");
            }
        }

        /// <summary>
        /// Only the selected device's manager is disconnected on closing, and only when that device
        /// is a COM device.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1 && deviceManager.Count > 0 && ConnectedDevices[devicesListBox.SelectedIndex].DeviceState == DeviceState.COM)
            {
                // The DFU devices listed before it are subtracted to map the list index onto
                // deviceManager.
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].Disconnect();
            }
        }

        /// <summary>
        /// ValueChanged can fire while the XAML is still loading, before the label exists; once it
        /// exists, the label shows the value as a whole number.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lblBrightnessValue != null)
            {                
                lblBrightnessValue.Content = ((int)e.NewValue).ToString();
            }
        }

        /// <summary>
        /// Sends the slider's whole-number value to the selected device. The value is stored on the
        /// device model before the device confirms it. The info buttons stay disabled until
        /// OnBrightnessUpdate runs.
        /// </summary>
        private void btnSetBrightness_Click(object sender, RoutedEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1)
            {
                DisableEnableButtonsOnDeviceInfoTab(false);
                int value = Convert.ToInt32(lblBrightnessValue.Content);
                ConnectedDevices[devicesListBox.SelectedIndex].Brightness = value;
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnBrightnessUpdate += OnBrightnessUpdate;
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].SetBrightness(value);
            }
            else
            {
                if (devicesListBox.Items.Count > 0)
                    MessageBox.Show("Select connected device");
                else
                    MessageBox.Show("Please connect a device");
            }
        }

        /// <summary>
        /// Runs on the UI thread when the brightness call finishes. It re-enables the info buttons
        /// and detaches from the manager of the currently selected device.
        /// </summary>
        private void OnBrightnessUpdate(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(OnBrightnessUpdate), sender, e);
                return;
            }

            DisableEnableButtonsOnDeviceInfoTab(true);
            if (devicesListBox.SelectedIndex >= 0)
            {
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnBrightnessUpdate -= OnBrightnessUpdate;
            }
        }

        /// <summary>
        /// JPEG mode, or no choice at all, gives SINGLE; only slide show mode gives SLIDESHOW.
        /// </summary>
        private byte GetTypeOfContentLoading()
        {
            if (JPEGRadioButton.IsChecked == true)
            {
                return SINGLE;
            }
            else if (SlideShowRadioButton.IsChecked == true)
            {
                return SLIDESHOW;
            }
            return SINGLE;
        }

        /// <summary>
        /// Needs at least six characters and adds ":" after the second and fourth. Example:
        /// "ABCDEF" becomes "AB:CD:EF". The info buttons stay disabled until OnMACUpdate runs.
        /// </summary>
        private void btnSetMAC_Click(object sender, RoutedEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1)
            {
                string macValue = string.Empty;
                if (txtBxMACValue.Text.Length < 6)
                {
                    MessageBox.Show("Invalid MAC value");
                }
                else
                {
                    macValue = txtBxMACValue.Text.Insert(2, ":");
                    macValue = macValue.Insert(5, ":");
                    DisableEnableButtonsOnDeviceInfoTab(false);
                    deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnMACUpdate += OnMACUpdate;
                    deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].SetMAC(macValue);
                }
            }
            else
            {
                if (devicesListBox.Items.Count > 0)
                    MessageBox.Show("Select connected device");
                else
                    MessageBox.Show("Please connect a device");
            }
        }

        /// <summary>
        /// An empty string sender means success, and anything else is an error text to show. On
        /// success the last 8 characters of the stored MAC are replaced by the new value. Example:
        /// "11:22:33:44:55:66" with input "ABCDEF" becomes "11:22:33:AB:CD:EF". The list name
        /// becomes "BEAM__ABCDEF (COM5)", keeping the "(port)" ending that GetDeviceName needs.
        /// </summary>
        private void OnMACUpdate(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(OnMACUpdate), sender, e);
                return;
            }

            string resultText = sender as string;
            if (resultText != string.Empty)
            {
                MessageBox.Show(resultText);
            }
            else
            {
                string deviceMAC = ConnectedDevices[devicesListBox.SelectedIndex].MAC;
                deviceMAC = deviceMAC.Remove(deviceMAC.Length - 8, 8);

                string newMAC = txtBxMACValue.Text.Insert(2, ":");
                newMAC = newMAC.Insert(5, ":");
                deviceMAC = deviceMAC.Insert(deviceMAC.Length, newMAC);

                ConnectedDevices[devicesListBox.SelectedIndex].MAC = deviceMAC;
                lblMACAddress.Text = deviceMAC;
                ConnectedDevices[devicesListBox.SelectedIndex].Name = (("BEAM__" + deviceMAC.Remove(0, 9).Replace(":", string.Empty)) + " (" + ConnectedDevices[devicesListBox.SelectedIndex].PortName + ")");
            }
            DisableEnableButtonsOnDeviceInfoTab(true);
            // The MAC input goes back to "9", the same value DefaultValuesForDeviceInfoTab sets.
            txtBxMACValue.Text = "9";
            deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnMACUpdate -= OnMACUpdate;
        }

        /// <summary>
        /// Sends a DSN of at least 16 characters to the selected device; the info buttons stay
        /// disabled until OnDSNUpdate runs.
        /// </summary>
        private void btnSetDSN_Click(object sender, RoutedEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1)
            {
                if (txtBxEnterDSNValue.Text.Length < 16)
                {
                    MessageBox.Show("Invalid DSN value");
                }
                else
                {
                    DisableEnableButtonsOnDeviceInfoTab(false);
                    deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnDSNUpdate += OnDSNUpdate;
                    deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].SetDSN(txtBxEnterDSNValue.Text);
                }
            }
            else
            {
                if (devicesListBox.Items.Count > 0)
                    MessageBox.Show("Select connected device");
                else
                    MessageBox.Show("Please connect a device");
            }
        }

        /// <summary>
        /// An empty string sender means success, so the typed DSN is stored on the device and
        /// shown; anything else is shown as an error. Either way the input is cleared and the
        /// one-shot handler is removed.
        /// </summary>
        private void OnDSNUpdate(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(OnDSNUpdate), sender, e);
                return;
            }

            string resultText = sender as string;
            if (resultText != string.Empty)
            {
                MessageBox.Show(resultText);
            }
            else
            {
                ConnectedDevices[devicesListBox.SelectedIndex].DSN = txtBxEnterDSNValue.Text;
                DSNValue.Text = txtBxEnterDSNValue.Text;
            }
            DisableEnableButtonsOnDeviceInfoTab(true);
            txtBxEnterDSNValue.Text = string.Empty;
            deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnDSNUpdate -= OnDSNUpdate;
        }

        /// <summary>
        /// Sends a PSN of at least 16 characters to the selected device; the info buttons stay
        /// disabled until OnPSNUpdate runs.
        /// </summary>
        private void btnSetPSN_Click(object sender, RoutedEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1)
            {
                if (txtBxEnterPSNValue.Text.Length < 16)
                {
                    MessageBox.Show("Invalid PSN value");
                }
                else
                {
                    DisableEnableButtonsOnDeviceInfoTab(false);
                    deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnPSNUpdate += OnPSNUpdate;
                    deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].SetPSN(txtBxEnterPSNValue.Text);
                }
            }
            else
            {
                if (devicesListBox.Items.Count > 0)
                    MessageBox.Show("Select connected device");
                else
                    MessageBox.Show("Please connect a device");
            }
        }

        /// <summary>
        /// An empty string sender means success, so the typed PSN is stored and shown; anything
        /// else is shown as an error. The input is cleared and the handler removed.
        /// </summary>
        private void OnPSNUpdate(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(OnPSNUpdate), sender, e);
                return;
            }

            string resultText = sender as string;
            if (resultText != string.Empty)
            {
                MessageBox.Show(resultText);
            }
            else
            {
                ConnectedDevices[devicesListBox.SelectedIndex].PSN = txtBxEnterPSNValue.Text;
                PSNValue.Text = txtBxEnterPSNValue.Text;
            }
            DisableEnableButtonsOnDeviceInfoTab(true);
            txtBxEnterPSNValue.Text = string.Empty;
            deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnPSNUpdate -= OnPSNUpdate;
        }

        /// <summary>
        /// Only opens the confirmation popup; the clear itself starts in
        /// proceedDeleteBoundButton_Click.
        /// </summary>
        private void btnDeleteBonds_Click(object sender, RoutedEventArgs e)
        {
            if (devicesListBox.SelectedIndex != -1)
            {
                deleteBoundConfirmPopUp.Visibility = Visibility.Visible;
            }
            else
            {
                if (devicesListBox.Items.Count > 0)
                    MessageBox.Show("Select connected device");
                else
                    MessageBox.Show("Please connect a device");
            }
        }

        /// <summary>
        /// Shows any error text from the clear, hides the overlay, resets its label and detaches
        /// from the selected device's manager.
        /// </summary>
        private void OnClearDeviceUpdate(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new EventHandler<EventArgs>(OnClearDeviceUpdate), sender, e);
                return;
            }

            string resultText = sender as string;
            if (resultText != string.Empty)
            {
                MessageBox.Show(resultText);
            }
            processingBorder.Visibility = Visibility.Collapsed;
            processingLbl.Content = "Connecting...";
            deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].OnClearDeviceUpdate -= OnClearDeviceUpdate;
        }

        /// <summary>
        /// Also locks the device list and the scan button, so the selection that maps to
        /// deviceManager cannot change during a transfer or erase.
        /// </summary>
        private void DisableEnableButtonsOnCreateCfgFileTab(bool value)
        {
            deleteAllImages.IsEnabled = value;
            openCFGButton.IsEnabled = value;
            saveCFGButton.IsEnabled = value;
            transferImageSetButton.IsEnabled = value;
            createImagesButton.IsEnabled = value;
            devicesListBox.IsEnabled = value;
            btnScan.IsEnabled = value;
        }

        /// <summary>
        /// Enables or disables every control that sends a setting to the device.
        /// </summary>
        private void DisableEnableButtonsOnDeviceInfoTab(bool value)
        {
            btnSetBrightness.IsEnabled = value;
            btnSetMAC.IsEnabled = value;
            btnSetPSN.IsEnabled = value;
            btnSetDSN.IsEnabled = value;
            btnDeleteBonds.IsEnabled = value;
            brightnessSlider.IsEnabled = value;
        }

        /// <summary>
        /// Returns false when there are no images, when any image has an empty path or an ID of 0,
        /// or when slide show mode has an empty or zero ID. Otherwise it returns true. A slide show
        /// ID that is not a number makes Convert.ToUInt64 throw.
        /// </summary>
        private bool CheckIfImagesIsUploaded()
        {
            var slideShowID = slideShowIDTbx.Text;
            if (string.IsNullOrEmpty(slideShowID) && SlideShowRadioButton.IsChecked == true)
            {
                return false;
            }
            if (LoadedImagesList.Count > 0)
            {
                for (int i = 0; i < LoadedImagesList.Count; i++)
                {
                    if (LoadedImagesList[i].Path == string.Empty || LoadedImagesList[i].ID == 0 || (SlideShowRadioButton.IsChecked == true && Convert.ToUInt64(slideShowID) == 0))
                    {
                        return false;
                    }
                }
            }
            else if (LoadedImagesList.Count <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The null check covers calls made while the XAML is still loading. JPEG mode forces the
        /// ID to "0" and locks the slide show fields.
        /// </summary>
        private void ChangeLoadingImageMode(object sender, RoutedEventArgs e)
        {
            if (slideShowStcPnl != null)
            {
                if (JPEGRadioButton.IsChecked == true)
                {
                    slideShowIDTbx.Text = "0";
                    slideShowStcPnl.IsEnabled = false;
                }
                else if(SlideShowRadioButton.IsChecked == true)
                {
                    slideShowStcPnl.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Resets the info panel to empty fields with brightness at 90, matching what a status
        /// refresh shows when nothing is selected.
        /// </summary>
        private void DefaultValuesForDeviceInfoTab()
        {
            boardIdValue.Content = "";
            firmwareVersionValue.Content = "";
            lblMACAddress.Text = "";
            PSNValue.Text = "";
            DSNValue.Text = "";
            brightnessSlider.Value = 90;
            txtBxMACValue.Text = string.Empty;
            txtBxMACValue.Text = "9";
        }

        /// <summary>
        /// Same digit-only text guard as NumberValidatorTextBox.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Each ItemValue is the interval in seconds, from 5 up to 3600. The combo box selects by
        /// ItemValue, so setting SelectedValue to 5 selects "5 sec", and opening a CFG file selects
        /// by the same seconds value.
        /// </summary>
        private void InitializeSlideShowIntervalList()
        {
            SlideShowIntervalList = new List<SlideShowIntervalModel>();
            SlideShowIntervalList.Add(new SlideShowIntervalModel
            {
                ItemText = "5 sec",
                ItemValue = 5
            });
            SlideShowIntervalList.Add(new SlideShowIntervalModel
            {
                ItemText = "10 sec",
                ItemValue = 10
            });
            SlideShowIntervalList.Add(new SlideShowIntervalModel
            {
                ItemText = "30 sec",
                ItemValue = 30
            });
            SlideShowIntervalList.Add(new SlideShowIntervalModel
            {
                ItemText = "1 min",
                ItemValue = 60
            });
            SlideShowIntervalList.Add(new SlideShowIntervalModel
            {
                ItemText = "5 min",
                ItemValue = 300
            });
            SlideShowIntervalList.Add(new SlideShowIntervalModel
            {
                ItemText = "20 min",
                ItemValue = 1200
            });
            SlideShowIntervalList.Add(new SlideShowIntervalModel
            {
                ItemText = "60 min",
                ItemValue = 3600
            });
            slideShowIntervalCmbBx.ItemsSource = SlideShowIntervalList;
            slideShowIntervalCmbBx.DisplayMemberPath = "ItemText";
            slideShowIntervalCmbBx.SelectedValuePath = "ItemValue";
            slideShowIntervalCmbBx.SelectedValue = 5;
        }

        /// <summary>
        /// The watchers are started from a BackgroundWorker, so setting them up does not hold up
        /// the window.
        /// </summary>
        private void InitializeUSBPlugUnplugEvents()
        {
            bgwDriveDetector = new BackgroundWorker();
            bgwDriveDetector.DoWork += BgwDriveDetector_DoWork;
            bgwDriveDetector.RunWorkerAsync();
        }

        /// <summary>
        /// Starts WMI watchers for Win32_DeviceChangeEvent, with EventType 2 for device arrival and
        /// 3 for removal. Their handlers run on WMI threads, not the UI thread. The watchers are
        /// kept only in local variables and are not stopped here.
        /// </summary>
        private void BgwDriveDetector_DoWork(object sender, DoWorkEventArgs e)
        {
            #region USB Plug detect 
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
            ManagementEventWatcher insertWatcher = new ManagementEventWatcher(insertQuery);
            insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            insertWatcher.Start();
            #endregion

            #region USB unPlug detect 
            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
            ManagementEventWatcher removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            removeWatcher.Start();
            #endregion
        }
        /// <summary>
        /// Removes the device's tab before the list entry, then selects the first device if the
        /// selection was lost.
        /// </summary>
        private void RemoveDFUDevicesFromList(DeviceModel device)
        {
            RemoveUpdateDeviceTab(device.PortName);
            ConnectedDevices.Remove(device);
            if (devicesListBox.SelectedIndex < 0 && ConnectedDevices.Count > 0)
            {
                devicesListBox.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Checks the DFU entries against the DFU devices still enumerated and removes those that
        /// are gone. When either list is empty, only the first DFU entry is removed on this call.
        /// </summary>
        private void FindDFUDevicesInList()
        {
            var dfuDevicesList = firmwareUpdate.SearchDFUDevices();

            if (ConnectedDevices.Count > 0 && dfuDevicesList.Count > 0)
            {
                for (int i = 0; i < ConnectedDevices.Count(); i++)
                {
                    // A DFU device that is no longer enumerated is removed; COM entries are left
                    // to DeviceRemovedEvent.
                    string deviceName = dfuDevicesList.Where(a => a == ConnectedDevices[i].Name).FirstOrDefault();
                    if (deviceName == null && ConnectedDevices[i].DeviceState == DeviceState.DFU)
                    {
                        // Invoke is synchronous, so i is still valid inside the lambda. The
                        // removal shifts later items down, so i steps back to check the next one.
                        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            string removedName = ConnectedDevices[i].Name;
                            RemoveDFUDevicesFromList(ConnectedDevices[i]);
                            System.Windows.MessageBox.Show(this, removedName + " disconnected", "Device disconnected");
                        }));
                        i--;
                    }
                }
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    var model = ConnectedDevices.Where(a => a.DeviceState == DeviceState.DFU).FirstOrDefault();
                    if (model != null)
                    {
                        RemoveDFUDevicesFromList(model);
                        System.Windows.MessageBox.Show(this, model.Name + " disconnected", "Device disconnected");
                    }
                }));
            }
        }
        /// <summary>
        /// Runs on a WMI thread and does nothing during firmware updates. It removes vanished DFU
        /// devices, then every COM entry whose port is gone: its info is reset if it was selected,
        /// running operations are stopped, its tab, entry and manager are removed. A pending clear
        /// then triggers a rescan, and ports no longer present are dropped from the not-responding
        /// list so they can be tried again. Errors are shown in a message box.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                if (!DoingDFUUpdates)
                {
                    // The port list is read once, before anything is removed, and used for both
                    // the COM check and the not-responding check.
                    var portsList = ConnectedDevicesList();
                    FindDFUDevicesInList();
                    if (deviceManager.Count > 0 && ConnectedDevices.Count > 0)
                    {
                        for (int i = 0; i < ConnectedDevices.Count(); i++)
                        {
                            string portName = portsList.Where(a => a == ConnectedDevices[i].PortName).FirstOrDefault();
                            if (portName == null && ConnectedDevices[i].DeviceState == DeviceState.COM)
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                                {
                                    var removedDeviceManager = deviceManager.Where(a => a.CurrentDevice.PortName == ConnectedDevices[i].PortName).FirstOrDefault();

                                    if (removedDeviceManager.CurrentDevice.Name == ConnectedDevices[devicesListBox.SelectedIndex].Name)
                                    {
                                        DefaultValuesForDeviceInfoTab();
                                    }
                                    HandlingAppStateIfDisconnectDevice(removedDeviceManager.DeviceState, removedDeviceManager.CurrentDevice.Name);
                                    if (ConnectedDevices.Count > 0)
                                    {
                                        RemoveUpdateDeviceTab(ConnectedDevices[i].PortName);
                                        ConnectedDevices.Remove(ConnectedDevices[i]);
                                        if (devicesListBox.SelectedIndex < 0 && ConnectedDevices.Count > 0)
                                        {
                                            devicesListBox.SelectedIndex = 0;
                                        }
                                        else
                                        {
                                            // This runs when a selection remains or no devices are
                                            // left; it hides the "Connecting..." overlay and stops
                                            // the connection watchdog.
                                            processingBorder.Visibility = Visibility.Collapsed;
                                            processingLbl.Content = "Connecting...";
                                            connectionDeviceResponseTimer.Stop();
                                        }
                                    }
                                    removedDeviceManager.Disconnect();
                                    deviceManager.Remove(removedDeviceManager);
                                }));
                                // The removal shifts the next device into this place.
                                i--;
                            }
                        }
                    }
                    // A cleared device drops off the bus, so this removal is taken as the end of
                    // the clear and the device list is rebuilt.
                    if (ClearDevice)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            ClearDevice = false;
                            processingLbl.Content = "Connecting...";
                            processingBorder.Visibility = Visibility.Collapsed;                       
                            ScanPortsButtonClick(null, null);
                        }));
                    }
                    if (DevicesThatDontRespond.Count > 0)
                    {
                        for (int i = 0; i < DevicesThatDontRespond.Count(); i++)
                        {
                            string comPort = portsList.Where(a => a == DevicesThatDontRespond[i].PortName).FirstOrDefault();
                            if (comPort == null)
                            {
                                DevicesThatDontRespond.Remove(DevicesThatDontRespond[i]);
                                i--;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,ex.Message);
            }
        }
        /// <summary>
        /// Adds a list entry and tab for each enumerated DFU device not already listed by name. Its
        /// PortName is "DFU" plus its position in the enumeration, and that name is used as the tab
        /// header. The changes are made through Dispatcher.Invoke, which runs at once when the
        /// caller is already on the UI thread.
        /// </summary>
        private void AddDFUDevicesToList()
        {
            var dfuDevicesList = firmwareUpdate.SearchDFUDevices();
            for (int i = 0; i < dfuDevicesList.Count; i++)
            {
                DeviceModel deviceModel = ConnectedDevices.Where(a => a.Name == dfuDevicesList[i]).FirstOrDefault();
                if (deviceModel == null)
                {
                    DeviceModel tmpModel = new DeviceModel
                    {
                        Name = dfuDevicesList[i],
                        PortName = "DFU" + i,
                        DeviceState = DeviceState.DFU
                    };
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        ConnectedDevices.Add(tmpModel);
                        AddTab(tmpModel.PortName);
                        if (devicesListBox.SelectedIndex < 0 && ConnectedDevices.Count > 0)
                        {
                            devicesListBox.SelectedIndex = 0;
                        }
                    }));
                }
            }
        }
        /// <summary>
        /// Handles a device arrival, or a call from DevMan_LoadDataComplete with null arguments. It
        /// does nothing during firmware updates or a clear. Any "Device disconnected" box is closed
        /// first. DFU devices are added, and each COM port that is neither listed nor marked as not
        /// responding gets a model, manager and tab. Each new device starts loading after a 6 s
        /// wait.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            if (!DoingDFUUpdates && !ClearDevice)
            {
                CloseMessageBox();
                var portsList = ConnectedDevicesList();
                // The device list belongs to the UI thread, so DFU devices are looked up and
                // added there.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(AddDFUDevicesToList));

                foreach (var comPortName in portsList)
                {
                    var name = "BEAM (" + comPortName + ")";

                    var tmpModel = new DeviceModel
                    {
                        Name = name,
                        PortName = comPortName,
                        PortNumber = Convert.ToInt16(comPortName.Remove(0, 3)),
                        DeviceState = DeviceState.COM
                    };
                    DeviceManager deviceMng = null;
                    // The lists belong to the UI thread: the port is looked up there and the
                    // device and its manager are added in the same step, so a rescan or another
                    // insert can't come in between.
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        DeviceModel deviceModel = ConnectedDevices.Where(a => a.PortName == comPortName).FirstOrDefault();
                        DeviceModel unresponsiveDeviceModel = DevicesThatDontRespond.Where(a => a.PortName == comPortName).FirstOrDefault();
                        if (deviceModel == null && unresponsiveDeviceModel == null)
                        {
                            currentDevice = tmpModel;
                            deviceMng = new DeviceManager { CurrentDevice = tmpModel };
                            deviceMng.OnDeviceStatusUpdate += DeviceManager_OnDeviceStatusUpdate;
                            deviceMng.LoadDataComplete += DevMan_LoadDataComplete;
                            ConnectedDevices.Add(tmpModel);
                            deviceManager.Add(deviceMng);
                            AddTab(tmpModel.PortName);

                            if (!processingBorder.IsVisible)
                            {
                                processingLbl.Content = "Connecting...";
                                processingBorder.Visibility = Visibility.Visible;
                                connectionDeviceResponseTimer.Start();
                            }

                            if (devicesListBox.SelectedIndex < 0 && ConnectedDevices.Count > 0)
                            {
                                devicesListBox.SelectedIndex = 0;
                            }
                        }
                    }));
                    // Only ports added in this pass are loaded. Each load waits 6 s on this
                    // thread, so several new ports start loading one after another, not all at
                    // once.
                    if (deviceMng != null)
                    {
                        System.Threading.Thread.Sleep(6000);
                        deviceMng.UpdateDeviceInfo(tmpModel);
                    }
                }
            }
        }

        /// <summary>
        /// Queries WMI Win32_SerialPort and keeps only ports whose caption contains the
        /// STMicroelectronics virtual COM port text. The port name is taken from the Name by
        /// removing that text, the brackets and the spaces. Example: a Name made of that text
        /// followed by " (COM5)" gives "COM5".
        /// </summary>
        private List<string> ConnectedDevicesList()
        {
            List<string> portNameList = new List<string>();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM WIN32_SerialPort"))
            using (ManagementObjectCollection queryResults = searcher.Get())
            foreach (ManagementObject queryObj in queryResults)
            {
                if (queryObj["Caption"].ToString().Contains("STMicroelectronics Virtual COM Port"))
                {
                    var deviceName = queryObj["Name"].ToString();
                    deviceName = deviceName.Replace("STMicroelectronics Virtual COM Port", string.Empty).Replace("(", string.Empty).Replace(")", string.Empty).Replace(" ", string.Empty);
                    portNameList.Add(deviceName);
                }
            }
            return portNameList;
        }
        /// <summary>
        /// Removes only the first tab whose header equals the name; headers are port names, or
        /// "DFUn" for DFU devices.
        /// </summary>
        private void RemoveUpdateDeviceTab(string tabName)
        {
            for (int i = 0; i < tcDevicesOutput.Items.Count; i++)
            {
                if ((tcDevicesOutput.Items[i] as TabItem).Header.ToString() == tabName)
                {
                    tcDevicesOutput.Items.Remove(tcDevicesOutput.Items[i]);
                    break;
                }
            }
        }

        /// <summary>
        /// Tidies up after a device is unplugged, according to what its manager was doing. During
        /// an erase, the selected device is detached and released and the erase controls are reset.
        /// When idle and selected, its tests and test page are cleared. The "Device disconnected"
        /// box it always shows is the one CloseMessageBox closes on the next insert.
        /// </summary>
        private void HandlingAppStateIfDisconnectDevice(DeviceManagerState deviceState, string deviceName)
        {
            switch (deviceState)
            {
                case DeviceManagerState.DeleteContent:
                    if (devicesListBox.SelectedIndex >= 0)
                    {
                        deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].DeleteStatusUpdateHandler -= OnDeleteStatusUpdateHandler;
                        deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].Disconnect();
                    }
                    DisableEnableButtonsOnCreateCfgFileTab(true);
                    pbDeleteImage.Value = 0;
                    tbxImageTransfer.AppendText("Device disconnected");
                    break;
                case DeviceManagerState.Idle:
                    if (devicesListBox.SelectedIndex >= 0 && ConnectedDevices[devicesListBox.SelectedIndex].Name == deviceName)
                    {
                        DeviceTestsList.Clear();
                        tempTestsList.Clear();
                        testPagesFrame.Visibility = Visibility.Collapsed;
                        pbImageTransfer.Value = 0;
                    }
                    break;
            }
            System.Windows.MessageBox.Show(this,"Device " + deviceName + " disconnected", "Device disconnected");
        }

        /// <summary>
        /// The timer starts at once because Enabled is set, and with AutoReset it would fire every
        /// 5 s until stopped.
        /// </summary>
        private void SetDeleteImagesResponseTimer()
        {
            deleteImagesResponseTimer = new Timer(5000);
            deleteImagesResponseTimer.Elapsed += DeleteImagesResponseTimer_Elapsed;
            deleteImagesResponseTimer.AutoReset = true; deleteImagesResponseTimer.Enabled = true;
        }

        //Timer to check if devices is not responding to requests
        private void SetConnectionDeviceResponseTimer()
        {
            // Twenty seconds, repeating; it is created stopped and is started by a scan or an
            // insert that adds a COM device.
            connectionDeviceResponseTimer = new Timer(20000);
            connectionDeviceResponseTimer.Elapsed += ConnectionDeviceResponseTimer_Elapsed;
            connectionDeviceResponseTimer.AutoReset = true;
        }

        /// <summary>
        /// Runs on a timer thread. The most recently added device is marked as not responding, the
        /// watchdog stops, and a rescan follows that skips that port. The overlay hides only if no
        /// devices remain.
        /// </summary>
        private void ConnectionDeviceResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread, so the list is changed through the Dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                DevicesThatDontRespond.Add(currentDevice);
                connectionDeviceResponseTimer.Stop();
                ScanPortsButtonClick(null, null);                
                if (ConnectedDevices.Count == 0)
                {
                    processingBorder.Visibility = Visibility.Collapsed;                                       
                }
            }));
        }

        /// <summary>
        /// Stops first, so the repeating timer does not fire again while the error box is open. It
        /// then detaches the erase handler from the selected device, releases its port and resets
        /// the erase controls.
        /// </summary>
        private void DeleteImagesResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            deleteImagesResponseTimer.Stop();

            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                System.Windows.MessageBox.Show(this,"Device response error. Please restart device");
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].DeleteStatusUpdateHandler -= OnDeleteStatusUpdateHandler;
                deviceManager[devicesListBox.SelectedIndex - NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex)].Disconnect();
                DisableEnableButtonsOnCreateCfgFileTab(true);
                pbDeleteImage.Value = 0;
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A non-null sender skips the 3.5 s wait that code-triggered rescans use.
            ScanPortsButtonClick(new object(), null);
        }
        /// <summary>
        /// Finds one top-level window titled "Device disconnected", the title the removal message
        /// boxes use, and asks it to close, so a message left from an earlier unplug does not stay
        /// open after a device returns.
        /// </summary>
        private void CloseMessageBox()
        {
            IntPtr hWndDialog = FindWindowByCaption(IntPtr.Zero, "Device disconnected");
            if (hWndDialog != IntPtr.Zero)
                PostMessage(hWndDialog, WM_CLOSE, 0, 0);
        }
        /// <summary>
        /// Counts the DFU devices listed before listIndex; they have no DeviceManager.
        /// </summary>
        private int NumberOfDeviceinDFUMode(int listIndex)
        {
            int count = 0;
            // Only entries before listIndex are counted, so the entry at listIndex is not. A
            // listIndex of -1 or 0 gives 0.
            foreach (var item in ConnectedDevices.Take(listIndex))
            {
                if (item.DeviceState == DeviceState.DFU)
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Closes the confirmation popup without clearing anything.
        /// </summary>
        private void cancelDeleteBoundButton_Click(object sender, RoutedEventArgs e)
        {
            deleteBoundConfirmPopUp.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Starts clearing the selected COM device. When FWVersionsCheck passes, ClearDevice is set
        /// and the "Cleaning device..." overlay shows, so the device's next removal triggers a
        /// rescan. The result handler is attached after ClearDevice has been called.
        /// </summary>
        private void proceedDeleteBoundButton_Click(object sender, RoutedEventArgs e)
        {
            deleteBoundConfirmPopUp.Visibility = Visibility.Collapsed;
            int numberDFUDevice = NumberOfDeviceinDFUMode(devicesListBox.SelectedIndex);
            if (this.deviceManager[devicesListBox.SelectedIndex - numberDFUDevice].FWVersionsCheck())
            {
                ClearDevice = true;
                processingBorder.Visibility = Visibility.Visible;
                processingLbl.Content = "Cleaning device...";
            }
            
            deviceManager[devicesListBox.SelectedIndex - numberDFUDevice].ClearDevice();
            deviceManager[devicesListBox.SelectedIndex - numberDFUDevice].OnClearDeviceUpdate += OnClearDeviceUpdate;
        }
    }
    #endregion
}
