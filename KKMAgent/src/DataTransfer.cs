/*
 * Buffers the chunks read from one virtual serial port until they can be forwarded, and counts
 * idle timer ticks so its owner can tell when the port's turn is over. Chunks come out in arrival
 * order, and resetTime starts the count again from zero.
 */
using System.Collections.Generic;
using System.IO.Ports;

internal class DataTransfer {
    public const int TIME_COMPLETE = 5;
    private int _currentTime;
    private List<byte[]> _portData = new List<byte[]>();
    private SerialPort _port;
    public int portId;
    public DataTransfer(SerialPort p) {
        _port = p;
    }
    public void AddPortData(byte[] portData) {
        lock (_portData) {
            _portData.Add(portData);
        }
    }

    public byte[] GetPortData() {
        lock (_portData) {
            if (HasPortData) {
                var data = _portData[0];
                _portData.RemoveAt(0);
                return data;
            }
            return new byte[0];
        }
    }

    public bool HasPortData {
        get { return _portData.Count > 0; }
    }

    public SerialPort Port {
        get { return _port; }
        set { _port = value; }
    }

    public void resetTime() {
        _currentTime = 0;
    }

    public void increaseTime() {
        _currentTime++;
    }

    public bool IsComplete {
        // With TIME_COMPLETE at 5, the fifth increaseTime after a reset makes this true.
        get { return _currentTime >= TIME_COMPLETE; }
    }
}
