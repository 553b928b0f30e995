/*
 * Routes serial-port key codes to SerialPortCommand events, split by
 * SerialPortCommand.isIntervalKey. The constructor subscribes two private methods to the click and
 * key-down delegates, so invoking those with a keycode reaches them. Clicks on non-interval keys
 * go to onSerialPortOnceClickHandler, and key-downs on interval keys go to
 * onSerialPortIntervalKeyDownHandler. onSerialPortKeyUpHandler gets no subscriber here.
 */
namespace module.serialport
{
    public class SerialPortKeyHandler
    {
        public OnSerialPortKeyDownHandler onSerialPortKeyDownHandler;
        public OnSerialPortKeyUpHandler onSerialPortKeyUpHandler;
        public OnSerialPortClickHandler onSerialPortClickHandler;
        public OnSerialPortIntervalKeyDownHandler onSerialPortIntervalKeyDownHandler;
        public OnSerialPortOnceClickHandler onSerialPortOnceClickHandler;

        private static SerialPortKeyHandler instance;

        public static SerialPortKeyHandler getInstance()
        {
            if (instance == null)
            {
                instance = new SerialPortKeyHandler();
            }
            return instance;
        }

        /// <summary>
        /// These subscriptions use +=, so assigning a new delegate to either field with = later
        /// would remove this routing.
        /// </summary>
        public SerialPortKeyHandler()
        {
            onSerialPortClickHandler += serialPortClickHandler;
            onSerialPortKeyDownHandler += serialKeyDownHandler;
        }

        /// <summary>
        /// 按键单击，非长按事件
        /// </summary>
        /// <param name="keycode"></param>
        private void serialPortClickHandler(int keycode)
        {
            // Interval keys are skipped here because their key-down events already carry them.
            if (!SerialPortCommand.isIntervalKey(keycode)
                && onSerialPortOnceClickHandler != null)
            {
                onSerialPortOnceClickHandler.Invoke(new SerialPortCommand(keycode));
            }
        }

        /// <summary>
        /// 按键事件（过滤长按按键）
        /// </summary>
        /// <param name="keycode"></param>
        private void serialKeyDownHandler(int keycode)
        {
            // Non-interval key-downs are dropped, since their clicks carry them instead.
            if (SerialPortCommand.isIntervalKey(keycode)
                && onSerialPortIntervalKeyDownHandler != null)
            {
                onSerialPortIntervalKeyDownHandler.Invoke(new SerialPortCommand(keycode));
            } 
        }
    }
}
