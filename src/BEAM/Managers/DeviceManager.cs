/*
 * Drives a text menu on a device's serial console as a state machine keyed by _state.
 * UpdateDeviceInfo or a public action sets a state and sends a line. SerialPort_OnDataReceived
 * then handles the next reply according to that state, usually selecting the next menu item by
 * name. One connection therefore reads the menu, MAC, PSN, DSN, board ID and firmware version,
 * then brightness, in that order. Results and failures go out through events, with message text
 * passed as the event sender. Finished sequences unhook the handler, and each public Set method
 * hooks it again before starting.
 */
using BEAM.DFU.Helpers;
using BEAM.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace BEAM.Managers
{
    public class DeviceManager
    {
        /// <summary>
        /// Backing field for the lazily opened port; the SerialPort property fills it from the
        /// shared instance.
        /// </summary>
        private BEAM.DFU.Helpers.SerialPort _serialPort;
        private DeviceModel _currentDevice;
        private bool _deviceConnectionError;

        /// <summary>
        /// Current step of the reply state machine; Idle means no reply is expected, and the next
        /// one ends the session.
        /// </summary>
        private DeviceManagerState _state = DeviceManagerState.Idle;
        /// <summary>
        /// True until the console accepts the login; while true, every reply goes through
        /// CheckPassword first.
        /// </summary>
        private bool firstConnection = true;
        /// <summary>
        /// Values queued by SetMAC, SetPSN and SetDSN; each is sent once its matching prompt
        /// arrives and is then cleared.
        /// </summary>
        private string MACValueToSet = string.Empty,
                       PSNValueToSet = string.Empty,
                       DSNValueToSet = string.Empty,
                       DFUVersion = string.Empty;
        /// <summary>
        /// The write operation that a result belongs to; SendResponseToMainMenu uses it to choose
        /// which update event to raise.
        /// </summary>
        private DeviceManagerState _previousState = DeviceManagerState.Idle;
        /// <summary>
        /// Pending brightness to write; -1 means none, which makes EnterBrightness read the value
        /// instead of setting it.
        /// </summary>
        private int brightnessToSet = -1;

        #region Events/EventHandlers

        public event EventHandler OnDeviceStatusUpdate;
        /// <summary>
        /// A plain delegate field, not an event. Its sender is either a status string or the array
        /// of reply lines.
        /// </summary>
        public EventHandler DeleteStatusUpdateHandler;
        public event EventHandler OnBrightnessUpdate;
        public event EventHandler OnMACUpdate;
        public event EventHandler OnDSNUpdate;
        public event EventHandler OnPSNUpdate;
        public event EventHandler OnClearDeviceUpdate;
        public event EventHandler LoadDataComplete;

        #endregion
        #region Properties

        public DeviceModel CurrentDevice
        {
            get { return _currentDevice; }
            set { _currentDevice = value; }
        }
        public bool DeviceConnectionError
        {
            get { return _deviceConnectionError; }
            set { _deviceConnectionError = value; }
        }
        public DeviceManagerState DeviceState
        {
            get { return _state; }
            set { _state = value; }
        }
        /// <summary>
        /// The getter opens the port on first use for the current device's port number. It ignores
        /// any failure, so it can still return null.
        /// </summary>
        public BEAM.DFU.Helpers.SerialPort SerialPort
        {
            get
            {
                if (_serialPort == null)
                {
                    try
                    {
                        InitSerialPort(_currentDevice.PortNumber);
                    }
                    catch (Exception)
                    {
                    }
                }

                return _serialPort;
            }
            set
            {
                _serialPort = value;
            }
        }
        #endregion

        #region Main methods
        /// <summary>
        /// Starts the read sequence by sending a bare carriage return, so the reply is parsed as
        /// the menu. Resetting firstConnection sends the following replies through the login check
        /// again.
        /// </summary>
        public void UpdateDeviceInfo(DeviceModel connectedDevice)
        {
            _currentDevice = connectedDevice;
            _state = DeviceManagerState.GetMenu;
            SendData("\r");
            firstConnection = true;
        }
        #endregion

        #region Serial port utilites                                                                         
        /// <summary>
        /// Takes the shared SerialPort instance, hooks the reply handler and opens the given port.
        /// The setter call here makes _serialPort non-null before the getter is used again.
        /// </summary>
        private void InitSerialPort(int portNumber)
        {
            this.SerialPort = BEAM.DFU.Helpers.SerialPort.Instance;
            this.SerialPort.OnDataReceived += SerialPort_OnDataReceived;
            this.SerialPort.OpenSerialPort(portNumber);
        }
        #endregion
        #region OnDataReceived handler
        /// <summary>
        /// Routes each reply to the case for _state; in Idle it only raises a status update and
        /// unhooks itself.
        /// </summary>
        private void SerialPort_OnDataReceived(object sender, DataReceivedArgs e)
        {
            if (_state != DeviceManagerState.Idle)
            {
                // Until login succeeds, a reply is processed only when CheckPassword returns true,
                // which happens for output longer than 80 characters. After that, every reply is
                // processed directly.
                if ((firstConnection && CheckPassword(e.Data)) || !firstConnection)
                {
                    firstConnection = false;
                    string[] data;
                    switch (_state)
                    {
                        case DeviceManagerState.GetMenu:
                            {
                                List<BEAMMenuItem> items = new List<BEAMMenuItem>();
                                // Menu lines have the form number, dot, name. For a NUL followed
                                // by "3.Enter MAC Address", stripping NULs gives number "3" and
                                // name "Enter MAC Address". Lines without a dot are skipped.
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                                for (int i = 0; i < data.Length; i++)
                                {
                                    int index = data[i].IndexOf(".");
                                    if (index != -1)
                                    {
                                        string itemNumber = data[i].Remove(index, data[i].Length - index);

                                        if (itemNumber.Contains("\0"))
                                        { itemNumber = itemNumber.Replace("\0", ""); }

                                        string itemName = data[i].Remove(0, index + 1);

                                        items.Add(new BEAMMenuItem() { ItemNumber = itemNumber, ItemName = itemName });
                                    }
                                }

                                // An empty menu is treated as a lost connection. The Idle route
                                // raises the status event with DeviceConnectionError set, a second
                                // status event follows, and the handler is unhooked.
                                if (items.Count > 0)
                                {
                                    _currentDevice.BEAMMenu = items;
                                    FindAndSelectMenu(DeviceManagerState.GetMAC, "MAC");
                                }
                                else
                                {
                                    SendResponseToMainMenu(DeviceManagerState.Idle, this._currentDevice.PortName);
                                    OnDeviceStatusUpdate?.Invoke(this, new EventArgs());
                                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                }
                            }
                            break;

                        case DeviceManagerState.GetMAC:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                // Takes the text after "is " on the matching line.
                                // FormatMACAddress turns an empty result into "0", so the empty
                                // check below passes and the version step catches the "0" instead.
                                string DeviceMAC = FindValue(data, "Currently assigned MAC address is");

                                DeviceMAC = FormatMACAddress(DeviceMAC);

                                if (!string.IsNullOrEmpty(DeviceMAC))
                                {
                                    _currentDevice.MAC = DeviceMAC.ToUpper();
                                    EnterMenu(DeviceManagerState.EnterPSN);
                                }
                                else
                                {
                                    // Only the state changes here. The handler stays hooked, so
                                    // the next reply lands in the Idle branch, which raises the
                                    // status update and unhooks it.
                                    _state = DeviceManagerState.Idle;
                                }
                            }
                            break;

                        case DeviceManagerState.SetMAC:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                // A reply of fewer than two lines is an incorrect response.
                                if (data.Length > 1 && data[0].Contains("Currently assigned MAC") && data[1].Contains("Enter last 3 MAC"))
                                {
                                    // With nothing queued, the reply is dropped and the state
                                    // stays SetMAC.
                                    if (!string.IsNullOrEmpty(MACValueToSet))
                                    {
                                        // A MAC write gets an extra InputResult step, which looks
                                        // for a rejection before confirming with "Y".
                                        _state = DeviceManagerState.InputResult;
                                        _previousState = DeviceManagerState.SetMAC;
                                        SendData($"{MACValueToSet}\r");
                                        MACValueToSet = string.Empty;
                                    }
                                }
                                else
                                {
                                    _state = DeviceManagerState.Idle;
                                    SendResponseToMainMenu(_previousState, "Incorrect response. Please try again.");
                                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                }
                            }
                            break;

                        // This reply follows the carriage return sent by EnterMenu; it only
                        // triggers selection of the PSN item, and its content is not inspected.
                        case DeviceManagerState.EnterPSN:
                            {
                                FindAndSelectMenu(DeviceManagerState.GetPSN, "PSN");
                            }
                            break;

                        case DeviceManagerState.GetPSN:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                string DevicePSN = FindValue(data, "Current Plant Serial Number is");

                                if (DevicePSN != null)
                                {
                                    _currentDevice.PSN = DevicePSN;
                                    EnterMenu(DeviceManagerState.EnterDSN);
                                }
                                else
                                {
                                    _state = DeviceManagerState.Idle;
                                }
                            }
                            break;
                        case DeviceManagerState.SetPSN:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                // Same two-line prompt check as SetMAC, but the value goes
                                // straight to Response with no confirmation step.
                                if (data.Length > 1 && data[0].Contains("Current Plant Serial Number is") && data[1].Contains("Enter Plant Serial number"))
                                {
                                    _state = DeviceManagerState.Response;
                                    _previousState = DeviceManagerState.SetPSN;
                                    SendData($"{PSNValueToSet}\r");
                                    PSNValueToSet = string.Empty;
                                }
                                else
                                {
                                    _state = DeviceManagerState.Idle;
                                    SendResponseToMainMenu(_previousState, "Incorrect response. Please try again.");
                                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                }
                            }
                            break;

                        case DeviceManagerState.EnterDSN:
                            {
                                FindAndSelectMenu(DeviceManagerState.GetDSN, "DSN");
                            }
                            break;

                        case DeviceManagerState.GetDSN:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                string DeviceDSN = FindValue(data, "Current Device Serial Number is");

                                if (DeviceDSN != null)
                                {
                                    _currentDevice.DSN = DeviceDSN;
                                    EnterMenu(DeviceManagerState.EnterSoftwareVersion);
                                }
                                else
                                {
                                    _state = DeviceManagerState.Idle;
                                }
                            }
                            break;

                        case DeviceManagerState.SetDSN:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                if (data.Length > 1 && data[0].Contains("Current Device Serial Number is") && data[1].Contains("Enter Device Serial number"))
                                {
                                    _state = DeviceManagerState.Response;
                                    _previousState = DeviceManagerState.SetDSN;
                                    SendData($"{DSNValueToSet}\r");
                                    DSNValueToSet = string.Empty;
                                }
                                else
                                {
                                    _state = DeviceManagerState.Idle;
                                    SendResponseToMainMenu(_previousState, "Incorrect response. Please try again.");
                                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                }
                            }
                            break;

                        case DeviceManagerState.EnterSoftwareVersion:
                            {
                                FindAndSelectMenu(DeviceManagerState.GetSoftwareVersion, "Version");
                            }
                            break;

                        case DeviceManagerState.GetSoftwareVersion:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                // Scans for "board ID", keeping the text after "= " ("board ID =
                                // 7" gives "7"), and for "Firmware version", keeping the whole
                                // line. Once both are known and the MAC is real, the sequence
                                // moves on.
                                for (int i = 0; i < data.Count(); i++)
                                {
                                    if (data[i].Contains("board ID"))
                                    {
                                        _currentDevice.BoardID = data[i].Remove(0, data[i].IndexOf("=") + 2);
                                    }
                                    else if (data[i].Contains("Firmware version"))
                                    {
                                        _currentDevice.SoftwareVersion = data[i];
                                    }

                                    if (!string.IsNullOrEmpty(_currentDevice.BoardID) && !string.IsNullOrEmpty(_currentDevice.SoftwareVersion)
                                        && !string.IsNullOrEmpty(_currentDevice.MAC) && _currentDevice.MAC != "0")
                                    {
                                        // Drops the first nine characters of the MAC:
                                        // "00:11:22:33:44:55" gives "BEAM__334455", followed by
                                        // the port name in parentheses.
                                        _currentDevice.Name = "BEAM__" + _currentDevice.MAC.Remove(0, 9).Replace(":", string.Empty) + " (" + _currentDevice.PortName + ")";
                                        EnterMenu(DeviceManagerState.EnterBrightness);
                                        // Leaves the scan loop, not the switch; the check below
                                        // then finds every value present and does nothing.
                                        break;
                                    }
                                }

                                // A missing value, or a MAC of "0", ends the sequence with a
                                // status update and unhooks the handler.
                                if (string.IsNullOrEmpty(_currentDevice.BoardID) || string.IsNullOrEmpty(_currentDevice.SoftwareVersion) || string.IsNullOrEmpty(_currentDevice.MAC) || _currentDevice.MAC == "0")
                                {
                                    _state = DeviceManagerState.Idle;
                                    OnDeviceStatusUpdate?.Invoke(this, new EventArgs());
                                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                }
                            }
                            break;

                        case DeviceManagerState.EnterBrightness:
                            {
                                // One menu item serves both directions; the pending value decides
                                // whether the reply is read or written.
                                if (brightnessToSet == -1)
                                {
                                    FindAndSelectMenu(DeviceManagerState.GetBrightness, "Set Brightness");
                                }
                                else
                                {
                                    FindAndSelectMenu(DeviceManagerState.SetBrightness, "Set Brightness");
                                }
                            }
                            break;
                        case DeviceManagerState.GetBrightness:
                            {
                                // This reply is split on "\n\r", unlike the "\r\n" used elsewhere.
                                data = e.Data.Split(new string[] { "\n\r" }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < data.Count(); i++)
                                {
                                    if (data[i].Contains("Current Brightness"))
                                    {

                                        // Keeps only the line's digits: "Current Brightness: 150"
                                        // gives 150, which is stored and sent back unchanged.
                                        brightnessToSet = Convert.ToInt16(String.Join(null, Regex.Split(data[i], "[^\\d]")));
                                        _currentDevice.Brightness = brightnessToSet;
                                        SendData($"{brightnessToSet}\r");
                                        // Nothing is pending once the value is echoed, so a later
                                        // read takes the read path again.
                                        brightnessToSet = -1;
                                    }
                                }

                                // Last step of the read sequence: the device goes idle, the status
                                // and load-complete events fire, and the handler is unhooked.
                                this.DeviceState = DeviceManagerState.Idle;
                                OnDeviceStatusUpdate?.Invoke(this, new EventArgs());
                                LoadDataComplete?.Invoke(this, new EventArgs());
                                SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                            }
                            break;

                        case DeviceManagerState.SetBrightness:
                            {
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                // Expects the first line to mention "brightness" without
                                // "Invalid"; the pending value is then sent once and the handler
                                // unhooked.
                                if (data[0].Contains("brightness") && !data[0].Contains("Invalid"))
                                {
                                    if (brightnessToSet != -1)
                                    {
                                        SendData($"{brightnessToSet}\r");
                                        brightnessToSet = -1;
                                        SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                    }
                                }
                                else
                                {
                                    _state = DeviceManagerState.Idle;
                                    SendResponseToMainMenu(_previousState, "Incorrect response. Please try again.");
                                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                }

                                // Raised after every SetBrightness reply, whether it succeeded or
                                // not.
                                OnBrightnessUpdate?.Invoke(this, new EventArgs());
                            }
                            break;

                        case DeviceManagerState.DeleteContent:
                            {
                                // Subscribers get a fixed string as sender here but a string array
                                // of reply lines otherwise, so they must handle both.
                                if (e.Data.Contains("Clearing out queue"))
                                {
                                    DeleteStatusUpdateHandler?.Invoke("Erase started\r\r", new EventArgs());
                                }
                                else
                                {
                                    data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                    DeleteStatusUpdateHandler?.Invoke(data, new EventArgs());
                                }
                            }
                            break;
                        case DeviceManagerState.InputResult:
                            {
                                // A rejection is detected only by the literal "Invalid MAC
                                // Address" on some reply line.
                                bool rejected = false;
                                string error = "Invalid MAC Address";
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < data.Count(); i++)
                                {
                                    if (data[i].Contains(error))
                                    {
                                        rejected = true;
                                        break;
                                    }
                                }

                                if (!rejected)
                                {
                                    _state = DeviceManagerState.Response;
                                    // Confirms the new MAC; the device's answer is then judged in
                                    // Response.
                                    SendData("Y\r");
                                }
                                else
                                {
                                    _state = DeviceManagerState.Idle;
                                    OnMACUpdate?.Invoke(error, new EventArgs());
                                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                                }
                            }
                            break;
                        case DeviceManagerState.Response:
                            {
                                string error = "Internal Error";
                                data = e.Data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                // Only the first reply line is checked; an empty message to the
                                // operation's event means success.
                                if (data[0].Contains(error))
                                {
                                    SendResponseToMainMenu(_previousState, error);
                                }
                                else
                                {
                                    SendResponseToMainMenu(_previousState, string.Empty);
                                }
                                SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                            }
                            break;
                        case DeviceManagerState.ClearDevice:
                            {
                                // Set to Idle first; the brightness path below replaces it through
                                // FindAndSelectMenu.
                                _state = DeviceManagerState.Idle;
                                data = e.Data.Split(new string[] { "\n\r" }, StringSplitOptions.RemoveEmptyEntries);
                                if (data.Length > 0 && !string.IsNullOrEmpty(data[0]))
                                {
                                    // Firmware at or above the threshold version gets brightness
                                    // 222 queued and written after a one-second pause; older
                                    // firmware only reports success.
                                    if (FWVersionsCheck())
                                    {
                                        brightnessToSet = 222;
                                        Thread.Sleep(1000);
                                        FindAndSelectMenu(DeviceManagerState.SetBrightness, "Set Brightness");
                                    }
                                    else
                                    {
                                        SendResponseToMainMenu(DeviceManagerState.ClearDevice, "Device cleared successfully");
                                    }
                                }
                                else
                                {
                                    SendResponseToMainMenu(DeviceManagerState.ClearDevice, "Error of device cleaning");
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                if (_state == DeviceManagerState.Idle)
                {
                    OnDeviceStatusUpdate?.Invoke(this, new EventArgs());
                    SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                }
            }
        }



        /// <summary>
        /// Every write passes through here. It sets a response interval of 300, then opens the
        /// device's port if it is closed, or reopens it when the open port number differs, and
        /// writes. Any exception shows a message box, reports a connection error and disconnects.
        /// </summary>
        private void SendData(string data)
        {
            try
            {
                SerialPort.DataResponseInterval(300);

                //проверяем порт на открытость
                if (!SerialPort.IsSerialPortOpen())
                {
                    SerialPort.OpenSerialPort(_currentDevice.PortNumber);
                }
                else
                {
                    if (SerialPort.portNumber != CurrentDevice.PortNumber)
                    {
                        _serialPort.CloseSerialPort();
                        _serialPort.OpenSerialPort(CurrentDevice.PortNumber);
                    }
                }

                SerialPort.WriteToSerialPort(data, false);
            }
            catch (Exception)
            {
                MessageBox.Show($"Device {_currentDevice.PortName} is not available");
                SendResponseToMainMenu(DeviceManagerState.Idle, this._currentDevice.PortName);
                Disconnect();
            }
        }

        /// <summary>
        /// Returns true only for output longer than 80 characters, which is treated as past the
        /// login. "Invalid password" sends another carriage return. Output containing "BEAM" gets a
        /// login line of a fixed prefix plus every digit in that output, so "BEAM 1234" yields the
        /// prefix followed by "1234". Anything else waits for the next reply.
        /// </summary>
        private bool CheckPassword(string consoleOutput)
        {
            if (consoleOutput.Length > 80)
            {
                return true;
            }

            if (consoleOutput.Contains("Invalid password"))
            {
                SendData("\r");
                return false;
            }

            if (consoleOutput.Contains("BEAM"))
            {
                string passwordToSet = String.Join(null, Regex.Split(consoleOutput, "[^\\d]"));
                SendData($"PASSWORD_PREFIX_{passwordToSet}\r");
            }

            return false;
        }
        #endregion

        /// <summary>
        /// The null test reads the property, which first tries to open a port when none exists. The
        /// final assignment clears the backing field, so the next use opens a fresh port.
        /// </summary>
        public void Disconnect()
        {
            if (SerialPort != null)
            {
                this.SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
                this.SerialPort.CloseSerialPort();
            }
            SerialPort = null;
        }

        /// <summary>
        /// Routes a message to the event for the given operation, passing the text as sender. For
        /// Idle, DeviceConnectionError is true only during the status event call, so handlers must
        /// read it synchronously.
        /// </summary>
        private void SendResponseToMainMenu(DeviceManagerState state, string text)
        {
            switch (state)
            {
                case DeviceManagerState.SetMAC:
                    OnMACUpdate?.Invoke(text, new EventArgs());
                    break;

                case DeviceManagerState.SetDSN:
                    OnDSNUpdate?.Invoke(text, new EventArgs());
                    break;

                case DeviceManagerState.SetPSN:
                    OnPSNUpdate?.Invoke(text, new EventArgs());
                    break;
                case DeviceManagerState.ClearDevice:
                    OnClearDeviceUpdate?.Invoke(text, new EventArgs());
                    break;

                case DeviceManagerState.Idle:
                    DeviceConnectionError = true;
                    OnDeviceStatusUpdate?.Invoke(this, new EventArgs());
                    DeviceConnectionError = false;
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// Sets the next state before sending, so the reply is handled in that state, and sends the
        /// first menu item whose name contains menuName. With no match it reports "Incorrect
        /// response" through _previousState and unhooks.
        /// </summary>
        private void FindAndSelectMenu(DeviceManagerState state, string menuName)
        {
            _state = state;

            bool found = false;
            foreach (var obj in _currentDevice.BEAMMenu)
            {
                if (obj.ItemName.Contains(menuName))
                {
                    found = true;
                    SendData($"{obj.ItemNumber}\r");
                    break;
                }
            }

            if (!found)
            {
                _state = DeviceManagerState.Idle;
                SendResponseToMainMenu(_previousState, "Incorrect response. Please try again.");
                SerialPort.OnDataReceived -= SerialPort_OnDataReceived;
            }
        }
        /// <summary>
        /// Returns the text after the first "is " on the first line containing the label, so
        /// "Current Plant Serial Number is 1234" gives "1234". It returns an empty string when no
        /// line matches. The search finds the first "is" anywhere in the line.
        /// </summary>
        private string FindValue(string[] inputText, string textToFind)
        {
            for (int i = 0; i < inputText.Count(); i++)
            {
                if (inputText[i].Contains(textToFind))
                {
                    return inputText[i].Remove(0, inputText[i].IndexOf("is") + 3);
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Pads each colon-separated part to two characters: "a:1b:3" becomes "0a:1b:03", and an
        /// empty input becomes "0".
        /// </summary>
        private string FormatMACAddress(string inputValue)
        {
            string[] words = inputValue.Split(':');
            for (int i = 0; i < words.Count(); i++)
            {
                if (words[i].Length < 2)
                {
                    words[i] = words[i].Insert(0, "0");
                }
            }

            return string.Join(":", words);
        }
        /// <summary>
        /// Sets the state and sends a bare carriage return; the reply is then handled in that
        /// state.
        /// </summary>
        private void EnterMenu(DeviceManagerState state)
        {
            _state = state;
            SendData("\r");
        }
        #region External methods
        /// <summary>
        /// Each Set method hooks the handler again, because finished sequences unhook it, then
        /// stores the value and selects the matching menu item.
        /// </summary>
        public void SetMAC(string MACValue)
        {
            SerialPort.OnDataReceived += SerialPort_OnDataReceived;
            this.MACValueToSet = MACValue;
            FindAndSelectMenu(DeviceManagerState.SetMAC, "Enter MAC Address");
        }
        public void SetPSN(string PSNValue)
        {
            SerialPort.OnDataReceived += SerialPort_OnDataReceived;
            this.PSNValueToSet = PSNValue;
            FindAndSelectMenu(DeviceManagerState.SetPSN, "PSN");
        }
        public void SetDSN(string DSNValue)
        {
            SerialPort.OnDataReceived += SerialPort_OnDataReceived;
            this.DSNValueToSet = DSNValue;
            FindAndSelectMenu(DeviceManagerState.SetDSN, "DSN");
        }
        public void SetBrightness(int brightness)
        {
            SerialPort.OnDataReceived += SerialPort_OnDataReceived;
            this.brightnessToSet = brightness;
            FindAndSelectMenu(DeviceManagerState.SetBrightness, "Set Brightness");
        }
        /// <summary>
        /// Idle is set first, so any reply handled before the half-second wait ends takes the Idle
        /// branch. The port is closed whether or not a "DFU Mode" item was found.
        /// </summary>
        public void EnterDFUMode()
        {
            _state = DeviceManagerState.Idle;

            foreach (var obj in _currentDevice.BEAMMenu)
            {
                if (obj.ItemName.Contains("DFU Mode"))
                {
                    SendData($"{obj.ItemNumber}\r");
                    break;
                }
            }

            Thread.Sleep(500);

            this.Disconnect();
        }

        /// <summary>
        /// Replies are routed to DeleteContent; if no "Erase User Images" item exists, nothing is
        /// sent and the state stays DeleteContent.
        /// </summary>
        public void DeleteImages()
        {
            SerialPort.OnDataReceived += SerialPort_OnDataReceived;
            _state = DeviceManagerState.DeleteContent;

            foreach (var obj in _currentDevice.BEAMMenu)
            {
                if (obj.ItemName.Contains("Erase User Images"))
                {
                    SendData($"{obj.ItemNumber}\r");
                    break;
                }
            }
        }
        /// <summary>
        /// Only sends a carriage return in ClearDevice state; the follow-up happens in the
        /// ClearDevice case.
        /// </summary>
        public void ClearDevice()
        {
            SerialPort.OnDataReceived += SerialPort_OnDataReceived;
            EnterMenu(DeviceManagerState.ClearDevice);
        }

        public bool FWVersionsCheck()
        {
            string deviceVersionStr = this._currentDevice.SoftwareVersion.Substring(0, this._currentDevice.SoftwareVersion.IndexOf("-"));
            deviceVersionStr = deviceVersionStr.Substring(deviceVersionStr.IndexOf(".") - 1);
            Version fwHighVersion = new Version("1.3.25.4");
            Version deviceVersion;
            if (Version.TryParse(deviceVersionStr, out deviceVersion))
            {
                if (deviceVersion >= fwHighVersion)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
