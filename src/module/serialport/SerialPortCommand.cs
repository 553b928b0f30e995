/*
 * Defines the callback shapes for serial-port key events. Some callbacks take a raw key code and
 * others take a SerialPortCommand that wraps one. isIntervalKey tells the four direction codes, 1
 * to 4, from any other code.
 */
namespace module.serialport
{
    public delegate void OnSerialPortKeyDownHandler(int keycode);
    public delegate void OnSerialPortKeyUpHandler(int keycode);
    public delegate void OnSerialPortClickHandler(int keycode);
    public delegate void OnSerialPortIntervalKeyDownHandler(SerialPortCommand command);
    public delegate void OnSerialPortOnceClickHandler(SerialPortCommand command);

    public class SerialPortCommand
    {
        // 长按按键 (held keys repeat while down)
        public const int KEY_UP = 1;
        public const int KEY_DOWN = 2;
        public const int KEY_LEFT = 3;
        public const int KEY_RIGHT = 4;

        public int keycode;

        public SerialPortCommand(int keycode)
        {
            this.keycode = keycode;
        }

        public static bool isIntervalKey(int keycode)
        {
            // For example, 3 (left) gives true, while 0 or 5 give false.
            return keycode == KEY_UP || keycode == KEY_DOWN || keycode == KEY_LEFT || keycode == KEY_RIGHT;
        }
    }
}
