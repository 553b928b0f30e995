/*
 * Gives one lazily created controller whose ShutdownSystem starts the Windows shutdown.exe tool to
 * power the machine off at once.
 */
using System.Diagnostics;

namespace module.serialport
{
    public class SerialPortModuleController
    {
        private static SerialPortModuleController instance;

        public static SerialPortModuleController getInstance()
        {
            if (instance == null)
            {
                instance = new SerialPortModuleController();
            }
            return instance;
        }

        /// <summary>
        /// 立即关机 (shutdown.exe is looked up on PATH)
        /// </summary>
        public void ShutdownSystem()
        {
            // -s shuts down and -t 0 sets no delay; Dispose releases only this Process object, and
            // the started shutdown carries on.
            Process.Start(new ProcessStartInfo("shutdown.exe", "-s -t 0") { UseShellExecute = false }).Dispose();
        }
    }
}
