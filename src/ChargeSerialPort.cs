/*
 * Drives a charging switch over a serial port by sending four-byte open and close commands; a
 * reply equal to the sent bytes counts as confirmation. A background thread reads packets into a
 * concurrent queue. Update drains that queue on the main thread and records the switch state and
 * the last reply as hex text. OpenSwitch and CloseSwitch queue a command, and the SendData
 * coroutine resends the head of the queue until the matching reply arrives, reopening the port
 * after repeated silence.
 */
using common;
using cnComm;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class ChargeSerialPort : MonoBehaviour {
    public static ChargeSerialPort Instance;
    private Thread readThread;
    private ISerialConnection serialPort;
    /// <summary>
    /// Counts rounds of five unanswered sends; it is reset by the next confirmed reply.
    /// </summary>
    private int FailureTimes;
    ConcurrentQueue<byte[]> packs = new ConcurrentQueue<byte[]>();
    private bool readEnable = false;
    private bool LogEnable = true;
    /// <summary>
    /// Pending commands as hex strings, sent from the front; each command appears at most once.
    /// </summary>
    private List<string> WaitingForSendDataList = new List<string>();
    string ReceiveHexStr;
    const string OPEN_PORT_1 = "A00101A2";
    const string CLOSE_PORT_1 = "A00100A1";
    /// <summary>
    /// none means unknown, so neither OpenSwitch nor CloseSwitch is skipped until a reply has set
    /// the state.
    /// </summary>
    private ChargeSwitchState CurrentSwitchState = ChargeSwitchState.none;

    private void Awake() {
        Instance = this;
    }

    // Use this for initialization
    void Start() {
        Init();
    }

    IEnumerator Test() {
        yield return new WaitForSeconds(1f);
        CloseSwitch();
        yield return new WaitForSeconds(5f);
        OpenSwitch();
    }

    void Init() {
        var portConfig = CommonModel.getInstance().ReadSerialPortConfig();
        int portNo = portConfig.ChargePort;
        // A port number below 1 leaves serialPort null, so OpenSwitch and CloseSwitch do nothing.
        if (portNo < 1) {
            return;
        }
        string portName = "COM" + portNo.ToString();
        if (LogEnable) {
            Log.Instance.Info("配置充电端口:" + portConfig.ChargePort.ToString());
        }
        serialPort = new SerialConnectionChargeSTC_ISP(portName, 9600, Parity.None, 8, StopBits.One, 4);
        if (!serialPort.isOpen) {
            // A failed open is ignored here; the read thread polls every 20 ms while the port is
            // closed, and SendData's retry path calls Close and Init again.
            try {
                serialPort.open();
            } catch {

            }
        }

        // Close sets readThread to null, so a reopen through Init creates a fresh thread; a Thread
        // object cannot be started twice.
        if (readThread == null) {
            readThread = new Thread(readThreadUpdate);
            readThread.IsBackground = true;
        }
        if (!readThread.IsAlive) {
            readEnable = true;
            readThread.Start();
        }
    }

    /// <summary>
    /// Runs off the main thread and only enqueues packets, leaving all state changes to Update; it
    /// exits when Close clears readEnable.
    /// </summary>
    private void readThreadUpdate() {
        while (readEnable) {
            if (serialPort.isOpen) {
                byte[] pack;
                if (serialPort.tryReadData(out pack)) {
                    packs.Enqueue(pack);
                } else {
                    Thread.Sleep(20);
                }
            } else {
                Thread.Sleep(20);
            }
        }
    }

    void Close() {
        CurrentSwitchState = ChargeSwitchState.none;
        // readEnable must be cleared before Join so the read loop can leave its while and the join
        // can return.
        readEnable = false;
        if (readThread != null) {
            try {
                readThread.Join();
            } catch {

            }
            readThread = null;
        }
        if (serialPort != null) {
            if (serialPort.isOpen) {
                try {
                    serialPort.close();
                } catch {

                }
            }
        }
    }

    void Update() {
        byte[] pack;
        // Every reply, recognised or not, is stored in ReceiveHexStr so the waiting SendData
        // coroutine can compare it with the command it sent.
        while (packs.TryDequeue(out pack)) {
            //A00101A2  ON A00100A1   OFF
            string hexStr = StringUtils.bytesToHexString(pack, "");
            switch (hexStr) {
                case OPEN_PORT_1:
                    Log.Instance.Info("充电口开启成功");
                    CurrentSwitchState = ChargeSwitchState.open;
                    break;
                case CLOSE_PORT_1:
                    Log.Instance.Info("充电口关闭成功");
                    CurrentSwitchState = ChargeSwitchState.closed;
                    break;
                default:
                    Log.Instance.Info("充电端口响应数据异常:" + hexStr);
                    break;
            }
            ReceiveHexStr = hexStr;
        }
    }

    public void OpenSwitch() {
        if (CurrentSwitchState == ChargeSwitchState.open) {
            return;
        }
        if (serialPort != null) {
            if (LogEnable) {
                Log.Instance.Info("尝试打开充电开关");
            }
            byte[] data = new byte[] { 0xA0, 0x01, 0x01, 0xA2 };
            LoopSendData(data);
        }
    }

    public void CloseSwitch() {
        if (CurrentSwitchState == ChargeSwitchState.closed) {
            return;
        }
        if (serialPort != null) {
            if (LogEnable) {
                Log.Instance.Info("尝试关闭充电开关");
            }
            byte[] data = new byte[] { 0xA0, 0x01, 0x00, 0xA1 };
            LoopSendData(data);
        }
    }

    bool Sending;
    private void LoopSendData(byte[] data) {
        var hexStr = StringUtils.bytesToHexString(data, "");
        // Removing and re-adding moves a repeated command to the end of the queue instead of
        // queuing it twice.
        if (WaitingForSendDataList.Contains(hexStr)) {
            WaitingForSendDataList.Remove(hexStr);
        }
        WaitingForSendDataList.Add(hexStr);
        if (!Sending) {
            StartCoroutine(SendData());
        }
    }

    IEnumerator SendData() {
        Sending = true;
        int trySendTimes = 0;
        // Calls made within this first second join the queue before anything is sent.
        yield return new WaitForSeconds(1f);
        while (WaitingForSendDataList.Count > 0) {
            var hexStr = WaitingForSendDataList[0];
            byte[] data = StringUtils.hexStringToBytes(hexStr);
            // Cleared before each send so that only a reply arriving during the following
            // one-second wait can confirm this command.
            ReceiveHexStr = null;
            trySendTimes++;
            // Without a port the loop stops and the commands stay queued.
            if (serialPort == null) {
                break;
            }
            serialPort.send(data);
            yield return new WaitForSeconds(1f);
            if (ReceiveHexStr == hexStr) {
                trySendTimes = 0;
                FailureTimes = 0;
                LogEnable = true;
                WaitingForSendDataList.RemoveAt(0);
            } else {
                // After five unanswered sends of the same command, the port is closed and reopened
                // and the loop waits two more seconds. The command stays at the head of the queue
                // and is sent again.
                if (trySendTimes >= 5) {
                    trySendTimes = 0;
                    FailureTimes++;
                    // After ten such rounds, logging is switched off until a send is confirmed.
                    if (LogEnable && FailureTimes >= 10) {
                        LogEnable = false;
                        Log.Instance.Info("充电端口多次无响应,忽略打印日志");
                    }
                    if (LogEnable) {
                        Log.Instance.Info("充电端口持续无响应,尝试重新打开端口");
                    }
                    try {
                        Close();
                        Init();
                    } catch {

                    }
                    yield return new WaitForSeconds(2f);
                }
            }
        }
        Sending = false;
    }

    void OnApplicationQuit() {
        // CloseSwitch only queues the command, and the SendData coroutine is not resumed once the
        // application quits. A close command that is still queued is therefore written directly,
        // once, before the port is shut.
        CloseSwitch();
        if (WaitingForSendDataList.Contains(CLOSE_PORT_1)) {
            serialPort.send(StringUtils.hexStringToBytes(CLOSE_PORT_1));
        }
        Close();
        if (LogEnable) {
            Log.Instance.Info("断开充电端口");
        }
    }
}
