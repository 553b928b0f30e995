using System.Collections.Generic;
using System.IO.Ports;

namespace cnComm {
    // Same values as System.IO.Ports.Parity / StopBits, so they cast across.
    public enum Parity { None, Odd, Even, Mark, Space }
    public enum StopBits { None, One, Two, OnePointFive }

    /// <summary>
    /// The charging board's port: every answer is a frame of packLength bytes.
    /// </summary>
    public class SerialConnectionChargeSTC_ISP : ISerialConnection {
        readonly SerialPort port;
        readonly int packLength;
        readonly List<byte> received = new List<byte>();

        public SerialConnectionChargeSTC_ISP(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int packLength) {
            port = new SerialPort(portName, baudRate, (System.IO.Ports.Parity)parity, dataBits, (System.IO.Ports.StopBits)stopBits);
            this.packLength = packLength;
        }

        public bool isOpen {
            get {
                return port.IsOpen;
            }
        }

        public void open() {
            port.Open();
        }

        public void close() {
            port.Close();
        }

        // Called from reader threads; a port closed meanwhile reads as nothing.
        public bool tryReadData(out byte[] data) {
            data = null;
            lock (received) {
                try {
                    var bytes = new byte[port.BytesToRead];
                    received.AddRange(new System.ArraySegment<byte>(bytes, 0, port.Read(bytes, 0, bytes.Length)));
                } catch {
                    return false;
                }
                if (received.Count < packLength) {
                    return false;
                }
                data = received.GetRange(0, packLength).ToArray();
                received.RemoveRange(0, packLength);
                return true;
            }
        }

        // A port not open, or whose device has gone, takes nothing; the caller's retry reopens it.
        public void send(byte[] data) {
            try {
                port.Write(data, 0, data.Length);
            } catch {
            }
        }
    }
}
