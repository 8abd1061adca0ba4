/*
 * Drives a firmware upload over a serial port from a WPF window, sending a chosen file as
 * YMODEM-style packets with 16-bit CRCs. The buttons open the port at 2400 baud, accept a .bin
 * file whose name starts with the three FileFormat bytes, and start a worker thread running
 * UpgradeJob. That thread repeats a cycle: DataSend transmits, the thread spins until the 50 ms
 * DispatcherTimer has counted ReceiveDelay down to zero, and DataDecode reads the first byte
 * ComReceive stored. Each cycle moves UpgradeStage through boot check, header, data blocks, EOT
 * and the closing packet. The UI thread, the timer, the serial event thread and the worker all
 * read and write the same fields; Upgrade_Fail, Upgrade_Finished and the abort button reset them
 * and clear UpgradeOngoing to end the loop.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;


using System.IO.Ports;
using System.IO;

using BMS_IAP.Properties;

namespace BMS_IAP
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened by ComPortInit and used for every send and receive; nothing in the upgrade paths
        /// closes it.
        /// </summary>
        private System.IO.Ports.SerialPort objComPort = new System.IO.Ports.SerialPort();
 
        /// <summary>
        /// Ticks on the UI dispatcher every 50 ms for the window's lifetime, so ReceiveDelay is
        /// counted in 50 ms units: a delay of 40 is about two seconds.
        /// </summary>
        private DispatcherTimer ReceiveTimer = new DispatcherTimer();

        private string UpgradeFilePath = "";

        /// <summary>
        /// Current protocol step, one of the UPGRADE_ constants; DataSend picks what to transmit
        /// from it and DataDecode moves it on from the reply.
        /// </summary>
        private byte UpgradeStage = UPGRADE_BOOTCHECK;

        /// <summary>
        /// ComReceive copies each batch of pending bytes to the start of this array, so only the
        /// latest batch is kept and DataDecode reads just index 0; a batch must not exceed 500
        /// bytes.
        /// </summary>
        private byte[] receivebuffer = new byte[500];
        /// <summary>
        /// Holds the outgoing frame; the largest is a 1024-byte data block plus three header bytes
        /// and two CRC bytes, 1029 in all.
        /// </summary>
        private byte[] writebuffer = new byte[1100];

        private int TXLength = 0;
        private UInt16 PendingRXLength = 0;
        /// <summary>
        /// Countdown in timer ticks that the worker thread spins on; volatile because the UI timer
        /// decrements it while the worker polls it.
        /// </summary>
        private volatile UInt16 ReceiveDelay = 0;
        private Boolean UpgradeOngoing = false;
        /// <summary>
        /// Set by ComReceive when a reply arrives while ResponsePending, or set directly by
        /// DataSend for steps that need no reply; UpgradeJob fails with code 11 if it is still
        /// false after the wait.
        /// </summary>
        private Boolean ReceiveOK = false;
        private Boolean PortSet = false;
        private Boolean FileSelect = false;
        /// <summary>
        /// When false, ComReceive reads and discards incoming bytes so they cannot overwrite
        /// receivebuffer.
        /// </summary>
        private Boolean ResponsePending = false;
        /// <summary>
        /// Result of the last DataPackage call: 1 a full 1024-byte block was sent, 2 a short final
        /// block was padded and sent, 3 the file had no bytes left and nothing was sent.
        /// </summary>
        private int UpgradeStatus = 0;
        /// <summary>
        /// Sub-step of the boot check: 0 sends the 7-byte command, 1 sends '1', 2 only listens, 3
        /// sends 'A' and starts over at 0.
        /// </summary>
        private int BMSStage = 0;
        /// <summary>
        /// Counts boot-check rounds that ended without a 'C'; DataSend gives up with error 1 at
        /// five.
        /// </summary>
        private int RetryCnt = 0;
        private byte ErrCode = 0;
        /// <summary>
        /// Percentage for UpgradeProgress, written by DataDecode on the worker thread and copied to
        /// the control by ProgressBar.
        /// </summary>
        private int ProgressBarValue = 0;
        /// <summary>
        /// Stages run in this numeric order; DataDecode advances one stage only after the expected
        /// reply.
        /// </summary>
        private const byte UPGRADE_BOOTCHECK = 0;
        private const byte UPGRADE_HEADPACKAGE = 1;
        private const byte UPGRADE_DATAPACKAGE = 2;
        private const byte UPGRADE_ENDCOMMAND = 3;
        private const byte UPGRADE_ENDPACKAGE = 4;

        private const byte SOH = 0x01;  /* start of 128-byte data packet */
        private const byte STX = 0x02;  /* start of 1024-byte data packet */
        private const byte EOT = 0x04;  /* end of transmission */
        private const byte ACK = 0x06;  /* acknowledge */
        private const byte C = 0x43;    /* ‘C’ == 0x43, request 16-bit CRC */

        private const int dataSize = 1024;	// data size to be read from file
        private const int headSize = 128;
        private const int crcSize = 2;
        private byte[] data = new byte[dataSize];
        private byte[] head = new byte[headSize];
        private byte[] CRC = new byte[crcSize];
        /// <summary>
        /// Block number in byte arithmetic: 0 for the header and closing packets, 1 upward for data
        /// blocks, wrapping from 255 to 0.
        /// </summary>
        private byte packetNumber = 0;
        /// <summary>
        /// Kept as 0xFF minus packetNumber so the receiver can check the block number; block 3
        /// gives 0xFC.
        /// </summary>
        private byte invertedPacketNumber = 0xff;
         private byte[] FileFormat = new byte[3] { 0x42, 0x4D, 0x53 };    //BMS

        public MainWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Puts the state fields back to their start values on window load; unlike the failure,
        /// finish and abort paths it also clears the port and file flags and the path.
        /// </summary>
        private void DataInit()
        {
            UpgradeStage = UPGRADE_BOOTCHECK;
            UpgradeFilePath = "";

            UpgradeOngoing = false;
            ReceiveOK = false;
            PortSet = false;
            FileSelect = false;
            UpgradeStatus = 0;
            ResponsePending = false;
            BMSStage = 0;
            RetryCnt = 0;
            ProgressBarValue = 0;
           
          
        }
        /// <summary>
        /// Dispatcher.Invoke called from the UI thread runs the action synchronously, so the timer
        /// is running when this handler returns.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataInit();

            Action UnitInit = new Action(() =>
            {
                ReceiveTimer.Tick += ReceiveTimer_Tick;      //设置收发超时定时器Tick函数
                ReceiveTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
                ReceiveTimer.Start();                 //定时器计数开始
              
            });
            Dispatcher.Invoke(UnitInit);

        }
        /// <summary>
        /// Runs on the UI thread; the worker's wait in UpgradeJob ends only when this has brought
        /// ReceiveDelay to zero, so a busy UI thread stretches every wait.
        /// </summary>
        private void ReceiveTimer_Tick(object sender, EventArgs e)
        {
            if (ReceiveDelay > 0)
            {
                ReceiveDelay--;
            }
        }
        private Thread Upgradethread;//升级线程
        /// <summary>
        /// Starts UpgradeJob on a new foreground thread for each upgrade; the thread ends when its
        /// loop sees UpgradeOngoing false.
        /// </summary>
        private void StartUpgrade() //通讯线程
        {

            Upgradethread = new Thread(UpgradeJob);//升级线程
            Upgradethread.Start();
        }
        #region 串口初始化设置及收发信息函数
        //串口初始化
        private Boolean ComPortInit(string comport)
        {
            // Any exception from closing, renaming or opening the port returns false; SerialPort
            // keeps its defaults for everything but name and baud rate, so the line runs 8 data
            // bits, no parity, one stop bit.
            try
            {
                if (objComPort.IsOpen)
                {
                    objComPort.Close();
                }
                objComPort.PortName = comport;
                objComPort.BaudRate = 2400;
                objComPort.Open();
                objComPort.DataReceived += ComReceive;

            }
            catch
            {
                return false;
            }
            return true;
        }
        //串口发送数据
        private void ComWrite()
        {
            // Sends the first TXLength bytes of writebuffer; a write error shows a message box and
            // the caller carries on, so the reply wait then decides the outcome.
            try
            {
                objComPort.Write(writebuffer, 0, TXLength);
              
            }
            catch
            {
                MessageBox.Show("Send command fail, please check RS232 connection");
            }
        }
        //串口接受数据
        public void ComReceive(object sender, SerialDataReceivedEventArgs e)
        {
            // Raised on a SerialPort thread, not the UI thread; each call reads every byte pending
            // at that moment in one Read.
            UInt16 rxdCount = 0;
            Byte[] receivebytess = new byte[500];
            rxdCount = (UInt16)objComPort.BytesToRead;
            if (rxdCount == 0)
            {
                return;
            }
            else if (ResponsePending)
            {
                // Overwrites receivebuffer from index 0; ReceiveOK tells the worker a reply came
                // before ReceiveDelay ran out.
                objComPort.Read(receivebuffer, 0, rxdCount);//接收正确接受到的数据          
                ReceiveOK = true;
            }
            else
            {
                objComPort.Read(receivebytess, 0, rxdCount);//丢弃错误接受到的数据
            }
        }
        #endregion
        #region 升级数据发送解析函数
        /// <summary>
        /// Builds and sends the frame for the current UpgradeStage and sets how long UpgradeJob
        /// waits and whether a reply is expected; replies are judged later by DataDecode.
        /// </summary>
        private void DataSend(FileStream fileStream)
        {
            TXLength = 0;

            switch (UpgradeStage)
            {
                case UPGRADE_BOOTCHECK:
                    // Each boot sub-step is one pass of UpgradeJob, so DataDecode checks
                    // receivebuffer[0] for 'C' after the command, after '1', after the listen step
                    // and after 'A'.
                    if (BMSStage == 0)
                    {
                        writebuffer[TXLength++] = 0xab;   //充电器命令
                        writebuffer[TXLength++] = 0xbb;    //充电器命令
                        writebuffer[TXLength++] = 0x02;    //pack8/4
                        writebuffer[TXLength++] = 0xa0;   //特殊跳板命令
                        writebuffer[TXLength++] = 0x00;   //数据
                        writebuffer[TXLength++] = 0x47;
                        writebuffer[TXLength++] = 0x4b;
                        ComWrite();
                        ReceiveDelay = 50;
                        BMSStage++;
                        ResponsePending = false;
                        // Forced true so the wait ends without a reply and UpgradeJob moves on to
                        // DataDecode instead of failing with code 11.
                        ReceiveOK = true;
                    }
                    else if (1 == BMSStage)
                    {
                        writebuffer[0] = 0x31;    //'1'
                        TXLength = 1;
                        ComWrite();
                        ReceiveDelay = 50;
                        BMSStage++;
                        ResponsePending = false;
                        ReceiveOK = true;
                    }
                    else if (2 == BMSStage)
                    {
                        // Listen-only step: nothing is sent, ResponsePending lets ComReceive store
                        // a reply, and ReceiveOK is already true so a silent device leads to the
                        // 'A' branch rather than a failure.
                        BMSStage++;
                        ReceiveDelay = 50;
                        PendingRXLength = 1;
                        ResponsePending = true;
                        ReceiveOK = true;
                    }
                    else
                    {
                        // Example: five rounds without a 'C' bring RetryCnt to 5 here, and the
                        // check below calls Upgrade_Fail(1).
                        RetryCnt++;
                        writebuffer[0] = 0x41;    //'A'
                        TXLength = 1;
                        ComWrite();
                        BMSStage = 0;
                        ReceiveDelay = 40;
                        ResponsePending = false;
                        ReceiveOK = true;
                    }
                    if (RetryCnt >= 5)
                    {
                        Upgrade_Fail(1);
                    }
                    break;

                case UPGRADE_HEADPACKAGE:
                    HeadPackage(fileStream);
                    // 30 ticks, about 1.5 s, for the one-byte answer to the header.
                    ReceiveDelay = 30;
                    PendingRXLength = 1;
                    ResponsePending = true;
                    break;

                case UPGRADE_DATAPACKAGE:
                    DataPackage(fileStream);
                    if (1 == UpgradeStatus)
                    {
                        ReceiveDelay = 40;
                        PendingRXLength = 1;
                        ResponsePending = true;
                    }
                    else if (2 == UpgradeStatus)
                    {
                        ReceiveDelay = 40;
                        PendingRXLength = 1;
                        ResponsePending = true;
                    }
                    else if (3 == UpgradeStatus)
                    {
                        // End of file with nothing sent: one tick is waited, no reply is expected,
                        // and DataDecode moves straight to EOT.
                        ReceiveDelay = 1;
                        PendingRXLength = 0;
                        ResponsePending = false;
                        ReceiveOK = true;
                    }
                    else
                    {
                        Upgrade_Fail(2);
                    }
                    break;

                case UPGRADE_ENDCOMMAND:
                    writebuffer[0] = EOT;
                    TXLength = 1;
                    ComWrite();
                    // 5 ticks, about 250 ms, for the ACK to EOT.
                    ReceiveDelay = 5;
                    PendingRXLength = 1;
                    ResponsePending = true;
                    break;

                case UPGRADE_ENDPACKAGE:
                    // The closing block waits 30 ticks; DataDecode then finishes on whatever byte
                    // arrived.
                    EndPackage();
                    ReceiveDelay = 30;
                    PendingRXLength = 1;
                    ResponsePending = true;
                    break;

                default:
                    Upgrade_Fail(3);
                    break;
            }
        }
        /// <summary>
        /// Judges only receivebuffer[0] and picks the next stage; outside the boot check an
        /// unexpected byte ends the upgrade through Upgrade_Fail with a code for that stage.
        /// </summary>
        private void DataDecode()
        {
            switch (UpgradeStage)
            {
                case UPGRADE_BOOTCHECK:
                    // A 'C' means the device is ready for the header; any other byte keeps the
                    // boot check going with the next BMSStage.
                    if (C == receivebuffer[0])//boot can work
                    {
                        UpgradeStage = UPGRADE_HEADPACKAGE;
                    }
                    else
                    {
                        UpgradeStage = UPGRADE_BOOTCHECK;
                    }
                    break;

                case UPGRADE_HEADPACKAGE:
                    if ((ACK == receivebuffer[0]) || (C == receivebuffer[0]))	//ack--continue packet confirm，C--first packet file confirm
                    {
                        UpgradeStage = UPGRADE_DATAPACKAGE;
                    }
                    else
                    {
                        Upgrade_Fail(4);
                    }
                    break;

                case UPGRADE_DATAPACKAGE:
                    if (UpgradeStatus == 1)
                    {
                        if ((ACK == receivebuffer[0]) || (C == receivebuffer[0]))	//ack--continue packet confirm，C--first packet file confirm
                        {
                            UpgradeStage = UPGRADE_DATAPACKAGE;
                            // Example: packetNumber 1 gives 25, 3 gives 75, 4 gives 100, which is
                            // capped at 99; the bar stays at 99 until the closing reply.
                            ProgressBarValue = ((packetNumber * 100) / 4);
                            if (ProgressBarValue >= 99)
                            {
                                ProgressBarValue = 99;
                            }
                        }
                        else
                        {
                            Upgrade_Fail(5);
                        }
                    }
                    else if (2 == UpgradeStatus)
                    {
                        if ((ACK == receivebuffer[0]) || (C == receivebuffer[0]))	//ack--continue packet confirm，C--first packet file confirm
                        {
                            // A short last block was acknowledged, so no further data is read and
                            // EOT follows.
                            UpgradeStage = UPGRADE_ENDCOMMAND;
                            ProgressBarValue = 99;
                        }
                        else
                        {
                            Upgrade_Fail(6);
                        }
                    }
                    else if (3 == UpgradeStatus)
                    {
                        // Status 3 sent nothing, so no reply byte is checked.
                        UpgradeStage = UPGRADE_ENDCOMMAND;
                        ProgressBarValue = 99;
                    }
                    else
                    {
                        Upgrade_Fail(7);
                    }
                    break;
                case UPGRADE_ENDCOMMAND:
                    // After EOT only ACK is accepted, not 'C'.
                    if (ACK == receivebuffer[0])
                    {
                        UpgradeStage = UPGRADE_ENDPACKAGE;
                    }
                    else
                    {
                        Upgrade_Fail(8);
                    }
                    break;
                case UPGRADE_ENDPACKAGE:
                    Upgrade_Finished();
                    // Upgrade_Finished has just reset ProgressBarValue to 0 and its message box
                    // blocks the worker until closed; setting 100 afterwards lets ProgressBar show
                    // the full bar.
                    ProgressBarValue = 100;
                    break;

                default:
                    Upgrade_Fail(10);
                    break;
            }
        }
        /// <summary>
        /// Called from the worker thread, so the control update goes through Dispatcher.Invoke,
        /// which blocks the worker until the UI thread has run it.
        /// </summary>
        private void ProgressBar()
        {

            Action svProgress = new Action(() =>
            {
                UpgradeProgress.Value = ProgressBarValue;          //给进度条赋值
            });
            Dispatcher.Invoke(svProgress);
        }
        #endregion
        //升级线程
        private void UpgradeJob()
        {
            // Opened once for the whole run; DataPackage reads it sequentially, so each data step
            // continues where the last read stopped, while HeadPackage uses only its Length.
            FileStream fileStream = new FileStream(UpgradeFilePath, FileMode.Open, FileAccess.Read);
            while (UpgradeOngoing)
            {
                DataSend(fileStream);

                // Spins without sleeping for the full delay even when ComReceive has already set
                // ReceiveOK.
                while (ReceiveDelay > 0)
                {
                }
                if (!ReceiveOK)
                {
                    Upgrade_Fail(11);
                }
                else
                {
                    DataDecode();
                    ProgressBar();
                    // Cleared so the next step counts as unanswered until DataSend or ComReceive
                    // sets it.
                    ReceiveOK = false;
                }

            }
        }
        #region 升级数据包生成函数
        /// <summary>
        /// Header block layout: file name, NUL, file size in decimal digits, NUL, zero padding to
        /// 128 bytes. Example: a 10-character name and size 20480 put the name at 0–9, NUL at 10,
        /// the digits at 11–15, NUL at 16 and zeros from 17. Name and digits together must fit in
        /// 126 bytes.
        /// </summary>
        private void HeadPackage(FileStream fileStream)
        {
            string headPath = System.IO.Path.GetFileName(UpgradeFilePath);//文件名称
            string headData = fileStream.Length.ToString();//文件大小
            int index = 0;
            int index1 = 0;
            int index2 = 0;

            for (index = 0; (index < headPath.Length) && (headPath.ToCharArray()[index] != 0x00); index++)
            {
                // Each char is cast to byte, keeping only its low 8 bits.
                head[index] = (byte)(headPath.ToCharArray()[index]);
            }
            head[index] = 0x00;

            for (index1 = 0; (index1 < headData.Length) && (headData.ToCharArray()[index1] != 0x00); index1++)
            {
                head[index + index1 + 1] = (byte)(headData.ToCharArray()[index1]);
            }
            head[index + index1 + 1] = 0x00;
            index2 = index + index1 + 2;

            for (; index2 < headSize; index2++)
            {
                head[index2] = 0x00;
            }
            Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
            CRC = crc16Ccitt.ComputeChecksumBytes(head);
            // The header always goes out as block 0 with complement 0xFF.
            packetNumber = 0;
            invertedPacketNumber = 0xff;

            sendYmodemPacket(SOH, headSize, head);

        }
        /// <summary>
        /// Reads the next block of up to 1024 bytes and sets UpgradeStatus from the count read.
        /// </summary>
        private void DataPackage(FileStream fileStream)
        {
            int readCount = 0;
            int index = 0;
            readCount = fileStream.Read(data, 0, dataSize);
            // Example: a 2500-byte file reads 1024, 1024 and 452 bytes; blocks 1 and 2 go out with
            // status 1, block 3 is padded from byte 452 to 1023 and sent with status 2, and
            // DataDecode then goes to EOT without a fourth read.
            if (readCount == dataSize)	//compare data size red from file and dataSize，1024-data
            {
                packetNumber++;
                invertedPacketNumber = (byte)(0xFF - packetNumber);
                Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
                CRC = crc16Ccitt.ComputeChecksumBytes(data);
                sendYmodemPacket(STX, dataSize, data);
                UpgradeStatus = 1;
            }
            else if (readCount == 0)	//compare data size red from file and 0---last 
            {
                // Reached when the previous block was full and the file ended exactly there, e.g.
                // a 2048-byte file, or for an empty file.
                UpgradeStatus = 3;//file buffer empty
            }
            else
            {
                packetNumber++;
                invertedPacketNumber = (byte)(0xFF - packetNumber);
                for (index = readCount; index < dataSize; index++)
                {
                    data[index] = 0;
                }
                Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
                CRC = crc16Ccitt.ComputeChecksumBytes(data);
                sendYmodemPacket(STX, dataSize, data);
                UpgradeStatus = 2;
            }
        }
        /// <summary>
        /// Sends an all-zero 128-byte block numbered 0, which tells a YMODEM receiver there are no
        /// more files.
        /// </summary>
        private void EndPackage()
        {
            int index = 0;
            packetNumber = 0;
            invertedPacketNumber = 0xff;

            for (index = 0; index < headSize; index++)
            {
                head[index] = 0x00;
            }
            Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);
            CRC = crc16Ccitt.ComputeChecksumBytes(head);

            sendYmodemPacket(SOH, headSize, head);
        }
        /// <summary>
        /// Frame: command byte, block number, its complement, size payload bytes, CRC high then low
        /// byte, size+5 bytes in all (133 for SOH, 1029 for STX); callers must set CRC,
        /// packetNumber and invertedPacketNumber first.
        /// </summary>
        private void sendYmodemPacket(byte Command, int size, byte[] bytes)
        {
            int index = 0;

            writebuffer[0] = Command;
            writebuffer[1] = packetNumber;
            writebuffer[2] = invertedPacketNumber;//ymodem 3

            //data
            for (index = 0; index < size; index++)
            {
                writebuffer[index + 3] = bytes[index];
            }
            // BitConverter uses machine byte order; on a little-endian machine CRC[1] is the high
            // byte, so the CRC goes out high byte first.
            writebuffer[(size + 3)] = CRC[1];
            writebuffer[(size + 4)] = CRC[0];	//crc

            TXLength = (size + 5);
            ComWrite();

        }
        #endregion
        /// <summary>
        /// An empty port name does nothing; only a successful open sets PortSet and enables file
        /// selection.
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (comboCOMport.Text != "")
            {
                if (ComPortInit(comboCOMport.Text))//打开端口号
                {
                    ConnectStatus.Text = "Connected";
                    PortSet = true;
                    btnUpgradeFile.IsEnabled = true;
                }
                else
                {
                    MessageBox.Show("Can not open COM port");
                }

            }
        }

        /// <summary>
        /// Besides the dialog's .bin filter, the file is accepted only if the first three
        /// characters of its name, without directory, equal FileFormat byte for byte,
        /// case-sensitively.
        /// </summary>
        private void btnUpgradeFile_Click(object sender, EventArgs e)
        {
            string filepath = "";
            int index = 0;
            byte FormatFalse = 0;
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Title = "Select Upgrade File(.bin)";
            openFileDialog1.Filter = "bin文件|*.bin";
            openFileDialog1.FileName = string.Empty;  // 初始选择的文件
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.Multiselect = false;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.DefaultExt = "bin";
            if (openFileDialog1.ShowDialog() == false)
            {
                return;
            }
            else
            {
                filepath = openFileDialog1.FileName;
                FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
                string upgradePath = System.IO.Path.GetFileName(filepath);
                for (; index < 3; index++)
                {
                    if (FileFormat[index] != (byte)upgradePath.ToCharArray()[index])
                    {
                        FormatFalse++;
                    }
                }
                if (FormatFalse == 0)
                {
                    FileSelect = true;
                    UpgradeFilePath = openFileDialog1.FileName;
                    RecordePath.Text = UpgradeFilePath;
                    btnStartUpgrade.IsEnabled = true;
                }
                else
                {
                    MessageBox.Show("Select File Incorrect");
                    return;
                }
            }
        }

        private void btnStartUpgrade_Click(object sender, EventArgs e)
        {
            // Only UpgradeStage is reset here; the other step fields are as window load or the
            // last end path left them.
            if (FileSelect && PortSet)
            {
                UpgradeStage = UPGRADE_BOOTCHECK;
                UpgradeOngoing = true;
                StartUpgrade();
                btnStartUpgrade.IsEnabled = false;
                btnConnect.IsEnabled = false;
                btnUpgradeFile.IsEnabled = false;
            }
            else
            {
                MessageBox.Show("Config Error");
                return;
            }
        }

        /// <summary>
        /// Clearing UpgradeOngoing stops the worker's loop after its current step; the thread is
        /// not waited for. The 'A' then sent is the same byte the boot check uses to restart the
        /// device.
        /// </summary>
        private void btnAbortUpgrade_Click(object sender, EventArgs e)
        {
            UpgradeStage = UPGRADE_BOOTCHECK;

            UpgradeOngoing = false;
            ReceiveOK = false;
            UpgradeStatus = 0;
            BMSStage = 0;
            RetryCnt = 0;
            ProgressBarValue = 0;
            ResponsePending = false;

            Action UI = new Action(() =>
            {

                btnStartUpgrade.IsEnabled = true;
                btnConnect.IsEnabled = true;
                btnUpgradeFile.IsEnabled = true;
            });
            Dispatcher.Invoke(UI);

          
                writebuffer[0] = 0x41; TXLength = 1;
                ComWrite(); //二次调用确保升级过程退出
               
        }
        /// <summary>
        /// Called on the worker thread: resets the step state, re-enables the buttons through the
        /// dispatcher, keeps the port and file selection, stores the code in ErrCode, and shows a
        /// message box that blocks the worker until closed.
        /// </summary>
        private void Upgrade_Fail(byte errorcode)
        {
            ErrCode = errorcode;
            UpgradeStage = UPGRADE_BOOTCHECK;
            UpgradeOngoing = false;
            ReceiveOK = false;
            UpgradeStatus = 0;
            BMSStage = 0;
            RetryCnt = 0;
            ProgressBarValue = 0;
            ResponsePending = false;

            Action UI = new Action(() =>
            {

                btnStartUpgrade.IsEnabled = true;
                btnConnect.IsEnabled = true;
                btnUpgradeFile.IsEnabled = true;
            });

            Dispatcher.Invoke(UI);
            MessageBox.Show("Upgrade Failed");
        }
        /// <summary>
        /// Same reset and button handling as a failure, followed by the success message on the
        /// worker thread.
        /// </summary>
        private void Upgrade_Finished()
        {
            UpgradeStage = UPGRADE_BOOTCHECK;
            UpgradeOngoing = false;
            ReceiveOK = false;
            UpgradeStatus = 0;
            BMSStage = 0;
            RetryCnt = 0;
            ProgressBarValue = 0;
            ResponsePending = false;
            Action UI = new Action(() =>
            {

                btnStartUpgrade.IsEnabled = true;
                btnConnect.IsEnabled = true;
                btnUpgradeFile.IsEnabled = true;
            });
            Dispatcher.Invoke(UI);
            MessageBox.Show("Upgrade Finished");
        }


        #region CRC计算函数
        /// <summary>
        /// Table-driven CRC-16 with polynomial 4129 (0x1021), processed most significant bit first
        /// with no final XOR; each packet builds a new instance, so the table is filled again per
        /// packet.
        /// </summary>
        public class Crc16Ccitt
        {
            const ushort poly = 4129;
            ushort[] table = new ushort[256];
            ushort initialValue = 0;

            public ushort ComputeChecksum(byte[] bytes)
            {
                ushort crc = this.initialValue;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    // The top byte of crc XOR the data byte selects a table entry, which is XORed
                    // with crc shifted left by 8; the cast back to ushort drops bits above 16.
                    crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
                }
                return crc;
            }

            public byte[] ComputeChecksumBytes(byte[] bytes)
            {
                ushort crc = ComputeChecksum(bytes);
                // Two bytes in machine byte order; sendYmodemPacket picks their order on the wire.
                return BitConverter.GetBytes(crc);
            }

            /// <summary>
            /// Each table[i] is the CRC register after shifting byte i through 8 steps from zero.
            /// Example: i = 1 starts a at 0x0100; after seven shifts bit 15 is set, so temp becomes
            /// 0x1021 and table[1] = 0x1021.
            /// </summary>
            public Crc16Ccitt(InitialCrcValue initialValue)
            {
                this.initialValue = (ushort)initialValue;
                ushort temp, a;
                for (int i = 0; i < table.Length; ++i)
                {
                    temp = 0;
                    a = (ushort)(i << 8);
                    for (int j = 0; j < 8; ++j)
                    {
                        if (((temp ^ a) & 0x8000) != 0)
                        {
                            temp = (ushort)((temp << 1) ^ poly); //制作表格，前256个值，和起点状态下查表结合求crc值
                        }
                        else
                        {
                            temp <<= 1;
                        }
                        a <<= 1;
                    }

                    this.table[i] = temp;
                }
            }
        }

        #endregion

    }

    /// <summary>
    /// The chosen member becomes the CRC register's start value; the shown code passes only Zeros.
    /// </summary>
    public enum InitialCrcValue { Zeros = 0x0000, NonZero1 = 0xffff, NonZero2 = 0x1d0f }
}
