/*
 * Shares one real serial port among several virtual serial ports, giving it to one virtual port at
 * a time. Data read from a virtual port is queued in that port's DataTransfer. The first port to
 * send becomes the owner: its queue is written to the real port, and everything the real port
 * returns goes back to it. A one-second timer counts the owner's idle ticks, which restart
 * whenever the owner sends more; after five ticks the owner's transfer is dropped, and another
 * waiting transfer takes over and has its buffered data flushed. Ports are named through
 * SetRealPort and SetPort before Run opens them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Timers;
using NLog;
using Timer = System.Timers.Timer;

namespace KKMAgent {
    internal class VirtualPortRedirector {

        /// <summary>
        /// The transfer that currently holds the real port, or null when no port has a turn.
        /// </summary>
        private DataTransfer _currentDataTransfer;
        private readonly SerialPort _realPort = new SerialPort();
        private readonly Dictionary<int, SerialPort> _virtualPorts = new Dictionary<int, SerialPort>();
        /// <summary>
        /// Keyed by the id given to SetPort; holds a transfer for each virtual port whose turn is
        /// waiting or running.
        /// </summary>
        private readonly Dictionary<int, DataTransfer> _transferQueue = new Dictionary<int, DataTransfer>();
        private readonly Timer _timer = new Timer(1000);
        // The ports' data events and the timer run on pool threads; the queue and the owner are
        // touched under this lock only.
        private readonly object _lock = new object();

        /// <summary>
        /// Забираем управление компортом
        /// </summary>
        private void virtualPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            var port = (SerialPort)sender;

            lock (_lock) {
                // Data is queued even while another port owns the real port, so it waits until
                // this port's turn.
                var transfer = GetDataTransferByPort(port);
                var inData = ReadPortData(port);
                transfer.AddPortData(inData);

                if (_currentDataTransfer == null) {
                    _currentDataTransfer = transfer;
                }

                // Only the owner's own sending restarts its idle count. Data from a waiting port
                // does not extend the turn, and neither do replies from the real port.
                if (_currentDataTransfer == transfer) {
                    _currentDataTransfer.resetTime();
                }

                CheckQueue();
            }
        }

        private void realPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            // Data arriving from the real port with no owner is a late reply to a port whose turn
            // is over: it is read and dropped, so it is not taken for the next owner's answer.
            lock (_lock) {
                var inData = ReadPortData(_realPort);
                if (_currentDataTransfer != null) {
                    SendData(_currentDataTransfer.Port, inData);
                    CheckQueue();
                }
            }
        }

        private void CheckQueue() {
            // Recurses once per queued chunk, so three queued chunks are written in order as three
            // writes before it stops.
            if (_currentDataTransfer != null && _currentDataTransfer.HasPortData) {
                SendData(_realPort, _currentDataTransfer.GetPortData());
                CheckQueue();
            }
        }

        private void SendData(SerialPort toPort, byte[] inData) {
            if (inData != null) {
                toPort.Write(inData, 0, inData.Length);
            }
        }

        private byte[] ReadPortData(SerialPort port) {
            // Reads only the bytes already buffered, so one message can arrive as several chunks
            // over several events.
            var count = port.BytesToRead;
            var bytes = new byte[count];
            port.Read(bytes, 0, count);

            return bytes;
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e) {
            lock (_lock) {
                if (_currentDataTransfer != null) {
                    _currentDataTransfer.increaseTime();
                    // With one tick per second, an owner that last sent 0.3 seconds after a tick
                    // is released on the fifth tick, about 4.7 seconds later.
                    if (_currentDataTransfer.IsComplete) {
                        _transferQueue.Remove(_currentDataTransfer.portId);
                        _currentDataTransfer = null;
                        // Only the first entry the dictionary enumerates is taken, whatever the
                        // order in which ports arrived, and its queue is flushed at once.
                        foreach (var transfer in _transferQueue) {
                            _currentDataTransfer = transfer.Value;
                            CheckQueue();
                            break;
                        }
                    }
                }
            }
        }

        public VirtualPortRedirector() {
            _timer.Elapsed += timer_Elapsed;
            // The timer runs from construction on, whether or not Run has been called.
            _timer.Start();
        }

        public void Run() {
            if (IsRun == false) {
                OpenPort(_realPort);
                _realPort.DataReceived += realPort_DataReceived;
                // IsRun is set before the virtual ports are opened, so the Stop in the catch block
                // below also closes the real port and removes its handler.
                IsRun = true;

                // Only ports registered through SetPort before Run are opened; ports added later
                // are not opened until Stop and Run again. A port that fails to open closes them
                // all again, so Run can be tried anew.
                try {
                    foreach (var virtualPort in _virtualPorts) {
                        var port = virtualPort.Value;
                        OpenPort(port);

                        port.DataReceived += virtualPort_DataReceived;
                    }
                }
                catch (Exception) {
                    Stop();
                    throw;
                }
            }
        }

        private void OpenPort(SerialPort port) {
            try {
                port.Open();
            }
            catch (Exception) {
                // Any failure to open is reported as the port being busy, whatever its cause.
                throw new Exception(string.Format("Порт {0} занят", port.PortName));
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private void SetPortName(SerialPort port, string portName, int baudRate) {
            try {
                Logger.Info("SetPortName: {0}, BaudRate: {1}", portName, baudRate);
                port.PortName = portName;
                port.BaudRate = baudRate;
                
            } catch (Exception) {
                // Changing the name of an open SerialPort throws, so renaming a port while it is
                // running ends here.
                throw new Exception(String.Format("Порт {0} занят", port.PortName));
            }
        }

        public void Stop() {
            if (IsRun) {
                _realPort.DataReceived -= realPort_DataReceived;
                _realPort.Close();

                foreach (var virtualPort in _virtualPorts) {
                    var port = virtualPort.Value;

                    port.DataReceived -= virtualPort_DataReceived;
                    port.Close();
                }

                IsRun = false;
            }
        }

        public bool IsRun { get; private set; }

        private DataTransfer GetDataTransferByPort(SerialPort port) {
            DataTransfer transfer = null;
            int portId = 0;
            foreach (var sp in _virtualPorts) {
                // Ports are matched by name, not by object, and a name that matches no registered
                // port leaves the id at 0.
                if (sp.Value.PortName == port.PortName) {
                    portId = sp.Key;
                    _transferQueue.TryGetValue(portId, out transfer);
                    break;
                }
            }
            // A new transfer is created the first time a port sends after its previous turn ended,
            // because timer_Elapsed removes finished transfers.
            if (transfer == null) {
                transfer = new DataTransfer(port);
                transfer.portId = portId;
                _transferQueue.Add(portId, transfer);
            }

            return transfer;
        }

        public void SetPort(int id, string portName, int baudRate) {
            if (string.IsNullOrWhiteSpace(portName)) {
                return;
            }

            SerialPort port = null;
            // An existing id keeps its SerialPort and only gets the new name and baud rate.
            _virtualPorts.TryGetValue(id, out port);
            if (port == null) {
                port = new SerialPort();
                _virtualPorts.Add(id, port);
            }

            SetPortName(port, portName, baudRate);
        }

        public static List<string> GetAvailablePorts() {
            var res = new List<string>();

            // Returns the names the system reports at the time of the call.
            var ports = SerialPort.GetPortNames();
            foreach (var port in ports) {
                res.Add(port);
            }

            return res;
        }

        public void SetRealPort(string portName, int baudRate) {
            SetPortName(_realPort, portName, baudRate);
        }
    }
}
