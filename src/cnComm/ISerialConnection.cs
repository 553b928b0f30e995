/*
 * Contract for a serial link: open and close it, send bytes, and poll for one received frame at a
 * time.
 */
namespace cnComm {
    public interface ISerialConnection {
        bool isOpen { get; }
        void open();
        void close();
        bool tryReadData(out byte[] data);
        void send(byte[] data);
    }
}
