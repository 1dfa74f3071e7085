/*
 * Runs a serial-port firmware upgrade tool. The user picks a port, two baud rates, a hex slave
 * address and a .bin file, and button_start_Click then drives either the Modbus-style sequence in
 * BootStart or the frame sequence in Gps_BootStart. Each protocol step builds a request frame and
 * sends it through SerialPort_Write. It then polls the shared BYTE_RCV/BYTE_CNT receive buffer,
 * which DataReceived fills from the port, while Delay keeps pumping the message loop. Log lines go
 * through show_add into a small locked buffer that listbox_show moves into listBox1 on timer
 * ticks, and Form1_Load and Form1_FormClosing restore and save the user's choices.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.Runtime.InteropServices;
using System.Media;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Management;

namespace U_TOOL
{
    public partial class mainForm : Form
    {
        /// <summary>
        /// Number of log flushes in listbox_show that skip auto-scrolling. A single click on the
        /// list sets it to 3000 and a double-click clears it, so a selected line stays in view
        /// while new lines arrive.
        /// </summary>
        int click_timeout = 0;
        /// <summary>
        /// Set to 1 by show_add when str_show holds pending lines; listbox_show clears it when it
        /// moves them into the list box.
        /// </summary>
        int show_flg = 0;
        /// <summary>
        /// Next slot of str_show to fill; listbox_show resets it to 0 after each flush.
        /// </summary>
        int show_cnt = 0;

        /// <summary>
        /// Size of the receive buffer. DataReceived wraps its write index at this value, so byte
        /// 1024 of a reply lands back at index 0.
        /// </summary>
        const int BYTE_CNT_MAXLEN = 1024;
        /// <summary>
        /// Count of bytes received since the last reset, and also the next write index into
        /// BYTE_RCV. Every request method sets it to 0 before sending, and the wait loops compare
        /// it with the length the reply declares.
        /// </summary>
        int BYTE_CNT;

        /// <summary>
        /// Text comboBox_protocal must show for button_start_Click to run BootStart; any other
        /// selection runs Gps_BootStart.
        /// </summary>
        private const string ModbusProtocol = "MODBUS";

        /// <summary>
        /// Both flags follow the cb_isdebug checkbox. LEVEL1 gates the step-by-step TX/RX trace in
        /// the protocol methods, and LEVEL2 gates the raw byte dumps in SerialPort_Write and
        /// DataReceived.
        /// </summary>
        private bool DEBUG_LEVEL1 = true;
        private bool DEBUG_LEVEL2 = true;

        /// <summary>
        /// Pending log lines. The array is also the lock object that show_add and listbox_show
        /// share.
        /// </summary>
        private readonly string[] str_show = new string[10];  // 显示缓冲区
        /// <summary>
        /// Filled by DataReceived and read at fixed offsets by every protocol method. A reply is
        /// expected to begin at index 0, which is why each request resets BYTE_CNT before sending.
        /// </summary>
        private readonly byte[] BYTE_RCV = new byte[BYTE_CNT_MAXLEN];
        /// <summary>
        /// Address that a reply's first byte must match. button_start_Click replaces this default
        /// with the hex value from textBox_Addr before each run.
        /// </summary>
        private byte SlaveAddr = 0x01;
        

        /// <summary>
        /// One checkbox drives both trace levels, so the UI never sets them apart from each other.
        /// </summary>
        private void cb_isdebug_CheckedChanged(object sender, EventArgs e)
        {
            DEBUG_LEVEL1 = cb_isdebug.Checked;
            DEBUG_LEVEL2 = cb_isdebug.Checked;
        }

        /// <summary>
        /// Windows device-change message, plus the two WParam event codes that report a device
        /// arriving or being removed.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// Rebuilds the port list whenever Windows reports a device added or removed, so a newly
        /// plugged USB serial adapter appears without reopening the form. Every message, handled or
        /// not, still goes on to base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                int ev = m.WParam.ToInt32();
                if (ev == DBT_DEVICEARRIVAL || ev == DBT_DEVICEREMOVECOMPLETE)
                {
                    RefreshComPorts();
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Rebuilds com_port from SetupApiHelper.GetComPortInfos, or from SerialPort.GetPortNames
        /// when that list is empty. Entries from the first source are shown as "COMn (device name)"
        /// via ReorderPortName, so ExtractPortName is needed to get the bare port name back.
        /// </summary>
        private void RefreshComPorts()
        {
            // Kept before the list is cleared, so that the same entry can be selected again
            // afterwards.
            string currentSelection = com_port.Text;
            com_port.Items.Clear();
            var ports = SetupApiHelper.GetComPortInfos();
            
            if (ports.Count == 0)
            {
                // 如果新方法失败，回退到旧方法
                foreach (string port in SerialPort.GetPortNames())
                {
                    com_port.Items.Add(port);
                }
            }
            else
            {
                foreach (var port in ports)
                {
                    // Ports whose friendly name contains 蓝牙 (Bluetooth) are left out of the list.
                    if (!port.FriendlyName.Contains("蓝牙"))
                    {
                        string displayName = ReorderPortName(port.FriendlyName);
                        com_port.Items.Add(displayName);
                    }
                }
            }

            if (com_port.Items.Count > 0)
            {
                // Clearing the list drops the selection, so the first port is selected, unless the
                // port selected before is still listed. Form1_Load then restores the saved one.
                com_port.SelectedIndex = 0; // 默认选择第一个
                if (com_port.Items.Contains(currentSelection)) com_port.Text = currentSelection;
            }
        }

        /// <summary>
        /// Moves the text inside the first pair of parentheses to the front: "USB Serial Port
        /// (COM20)" becomes "COM20 (USB Serial Port)". A name with no "(" is returned unchanged,
        /// and so is one whose first ")" comes before it.
        /// </summary>
        private string ReorderPortName(string friendlyName)
        {
            // 将设备名称和端口号重新排序
            // 假设输入格式为 "设备名称 (COM20)"
            int openIndex = friendlyName.IndexOf("(");
            int closeIndex = friendlyName.IndexOf(")");
            
            if (openIndex > -1 && closeIndex > openIndex)
            {
                string deviceName = friendlyName.Substring(0, openIndex).Trim();
                string comPort = friendlyName.Substring(openIndex + 1, closeIndex - openIndex - 1).Trim();
                return $"{comPort} ({deviceName})";
            }
            
            return friendlyName;
        }

        /// <summary>
        /// Alternative list builder. It asks GetPortDescription about each name from
        /// SerialPort.GetPortNames and shows "COMn (description)". The previous selection is
        /// restored only when the old text equals a bare port name such as "COM3", and no entry is
        /// filtered out or selected by default.
        /// </summary>
        private void RefreshComPorts2()
        {
            string currentSelection = com_port.Text;
            com_port.Items.Clear();
            
            foreach (string portName in SerialPort.GetPortNames())
            {
                string friendlyName = GetPortDescription(portName);
                com_port.Items.Add($"{portName} ({friendlyName})");
                
                if (portName == currentSelection)
                {
                    com_port.Text = $"{portName} ({friendlyName})";
                }
            }
        }

        /// <summary>
        /// Queries WMI Win32_PnPEntity for devices whose name ends in "(COMn)". It returns the
        /// first name containing portName, with "(portName)" cut out and trimmed, so "USB Serial
        /// Port (COM4)" gives "USB Serial Port". No match, or any exception, gives an empty string.
        /// </summary>
        private string GetPortDescription(string portName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%)'"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"].ToString();
                        if (name.Contains(portName))
                        {
                            return name.Replace($"({portName})", "").Trim();
                        }
                    }
                }
            }
            catch { /* 忽略错误 */ }
            
            return string.Empty;
        }

        //写入INI文件
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        /// <summary>
        /// 往ini文件写入
        /// </summary>
        /// <param name="Section">对应的section，放于[]之间</param>
        /// <param name="Key">对应的Key</param>
        /// <param name="Value">要写入的内容</param>
        /// <param name="path">路径</param>
        public void IniWriteValue(string Section, string Key, string Value, string file_path)
        {
            // Passes straight to the Win32 WritePrivateProfileString; the result of the call is
            // discarded.
            WritePrivateProfileString(Section, Key, Value, file_path);
        }

        //读出INI文件
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// 从ini文件读出
        /// </summary>
        /// <param name="Section">对应的section</param>
        /// <param name="Key">对应的Key</param>
        /// <param name="path">路径</param>
        /// <returns>内容</returns>
        public string IniReadValue(string Section, string Key, string file_path)
        {
            // The 255-character buffer holds at most 254 characters plus the terminator. A missing
            // key or file yields the empty default.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, file_path);
            return temp.ToString();
        }

        //写文件
        public void WriteMessage(string filename, string msg, string msgitem)
        {
            // Appends msg as one line to log\filename under the application directory, creating
            // the folder when needed. When the file does not exist yet, msgitem is written first,
            // so it becomes the file's header line above the first record.
            string pathDir = System.AppDomain.CurrentDomain.BaseDirectory + "\\" + "log";
            string path = System.AppDomain.CurrentDomain.BaseDirectory + "\\" + "log" + "\\" + filename;
            
            if (!Directory.Exists(pathDir))
            {
                Directory.CreateDirectory(pathDir);
            }
            
            // Only a brand-new file gets the msgitem line; later calls append msg alone.
            if (!File.Exists(path))
            {
                using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // 开始写入
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine(msgitem);
                        // 清空缓冲区
                        sw.Flush();
                    }
                }
            }

            // FileMode.OpenOrCreate plus the seek to the end makes this an append. Without the
            // seek, the writer would overwrite the file from its start.
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // 开始写入
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    sw.WriteLine(msg);
                    // 清空缓冲区
                    sw.Flush();
                }
            }
        }

        /// <summary>
        /// Queues one log line stamped with the local time to the millisecond, as "[hh:mm:ss.fff] "
        /// followed by the text.
        /// </summary>
        private void show_add(string str)
        {
            // Ten-slot buffer emptied by listbox_show. show_cnt wraps, so more than ten lines
            // between flushes overwrite the oldest pending ones.
            // The serial worker thread adds lines too, so the buffer is locked.
            lock (str_show)
            {
                show_cnt %= 10;
                str_show[show_cnt++] = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + str;
                show_flg = 1;
            }

            // With debug on, a line added on the UI thread is flushed at once. Otherwise, or from
            // the serial worker thread, it waits for the next timer1 tick.
            if ((DEBUG_LEVEL1 || DEBUG_LEVEL2) && !InvokeRequired)
                listbox_show();
        }

        public mainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the port and option lists, then applies the saved Properties.Settings values. The
        /// saved port is a bare name, so each list entry is reduced with ExtractPortName before the
        /// comparison.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // 枚举串口
            RefreshComPorts();
            
            // 加载保存的端口设置
            string savedPort = Properties.Settings.Default.com;
            if (!string.IsNullOrEmpty(savedPort))
            {
                // 查找匹配的端口
                foreach (string item in com_port.Items)
                {
                    if (ExtractPortName(item) == savedPort)
                    {
                        com_port.Text = item;
                        break;
                    }
                }
            }

            // The designer's items are replaced. Index 0 is selected first, so a protocol is
            // selected before the saved text is applied.
            comboBox_protocal.Items.Clear();
            comboBox_protocal.Items.Add(ModbusProtocol);
            comboBox_protocal.Items.Add("GPS");
            comboBox_protocal.SelectedIndex = 0;
            comboBox_protocal.Text = Properties.Settings.Default.IapProtocal;

            comboBox_BaudRate.Items.Clear();
            comboBox_BaudRate.Items.Add("115200");
            comboBox_BaudRate.Items.Add("19200");
            comboBox_BaudRate.Items.Add("9600");
            // Both baud lists take the one saved index, because Form1_FormClosing saves only
            // comboBox_BaudRate's index. The three items give indices 0 = 115200, 1 = 19200 and 2
            // = 9600.
            comboBox_BaudRate.SelectedIndex = Properties.Settings.Default.baud;

            comboBox_BaudRate_boot.Items.Clear();
            comboBox_BaudRate_boot.Items.Add("115200");
            comboBox_BaudRate_boot.Items.Add("19200");
            comboBox_BaudRate_boot.Items.Add("9600");
            comboBox_BaudRate_boot.SelectedIndex = Properties.Settings.Default.baud;

            this.Controls.Add(panel1);
            // Transparent backgrounds let the form's own background show behind the panel and the
            // file label.
            panel1.BackColor = Color.Transparent;

            this.Controls.Add(label3);
            label3.BackColor = Color.Transparent;

            comboBox_markingcode.Text = "8603";

            toolTip1.SetToolTip(listBox1, "单击当前行复制数据到粘贴板，双击滚动显示。");

            textBox_file.Text = "";
            textBox_Addr.Text = Properties.Settings.Default.addr;
            comboBox_markingcode.Text = Properties.Settings.Default.MarkCode;

            // Loading replaces the fields' true defaults with the saved setting. The checkbox is
            // hidden and disabled in the designer, so this setting is what decides the trace
            // levels.
            cb_isdebug.Checked = Properties.Settings.Default.DebugEnabled;
            DEBUG_LEVEL1 = cb_isdebug.Checked;
            DEBUG_LEVEL2 = cb_isdebug.Checked;

            // Polls every 100 ms, replacing the designer's 10 ms interval. Each tick flushes
            // pending log lines.
            timer1.Interval = 100;
            timer1.Enabled = true;
        }


        /// <summary>
        /// Formats the first len bytes as upper-case two-digit hex, each followed by a space:
        /// {0x0F, 0x15} gives "0F 15 ". len must not exceed data.Length.
        /// </summary>
        private string ConvertToHexString(byte[] data, int len)
        {
            string str = "";
            for(int i = 0; i < len; i++)
            {
                str = str + data[i].ToString("X2") + " ";
            }
            return str;
        }


        /// <summary>
        /// Makes the retry counter visible in the status bar and adds one to it. button_start_Click
        /// resets the text to "0" for each run, so the count covers one upgrade. Its callers run
        /// inside the start click, on the UI thread.
        /// </summary>
        public void Show_RetryTimes()
        {
            toolStripStatusLabel1.Visible = true;
            toolStripStatusLabel_RetryTimes.Visible = true;
            int RetryTimes = Convert.ToInt16(toolStripStatusLabel_RetryTimes.Text) + 1;
            toolStripStatusLabel_RetryTimes.Text = RetryTimes.ToString();
        }

        // 处理跳转BOOT的校验，成功跳转则返回TRUE
        public bool SerialPort_JumpToBoot()
        {
            // Up to five attempts. Each sends the request and waits up to 20 × 10 ms, and a failed
            // attempt is followed by a 500 ms pause.
            for (int i = 0; i < 5; i++)
            {
                BYTE_CNT = 0;
                // Request template. Byte 0 is replaced by the address from textBox_Addr, byte 3 by
                // the frame length (10), and the last two bytes by the CRC over the first eight.
                byte[] data = new byte[] { 0x0F, 0x15, 0x20, 0x0A, 0x42, 0x4F, 0x4F, 0x54, 0x00, 0x00 };
                data[0] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
                int DataLen = data.Length;
                data[3] = (byte)DataLen;

                // Modbus_CheckSum returns the CRC low byte first, which is the order in which it
                // goes into the frame.
                byte[] check = Modbus_CheckSum(data, DataLen-2);
                data[DataLen-2] = check[0];
                data[DataLen-1] = check[1];
                SerialPort_Write(0, data, data.Length);
                if (DEBUG_LEVEL1) show_add("BOOT跳转TX: " + ConvertToHexString(data, data.Length));
                for (int i2 = 0; i2 < 20; i2++)
                {
                    Delay(10);
                    // A reply counts as complete once more than three bytes have arrived and the
                    // count reaches the total frame length the device puts in byte 3. For example,
                    // byte 3 = 10 ends the wait at the tenth byte.
                    if((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                    {
                        break;
                    }
                }

                if (DEBUG_LEVEL1) show_add("BOOT跳转RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
                {
                   
                    // The reply must echo the slave address and 0x15, and carry the command with
                    // its top two bits set (0x20 | 0xC0 = 0xE0). Its length byte must also equal
                    // exactly the number of bytes received.
                    if (BYTE_RCV[0] != SlaveAddr ||
                        BYTE_RCV[1] != 0x15 ||
                        BYTE_RCV[2] != (0x20 | 0xC0) ||
                        BYTE_RCV[3] != BYTE_CNT)
                    {
                        if (DEBUG_LEVEL1) show_add("BOOT跳转RX检验失败！");
                    }
                    else
                    {
                        if (DEBUG_LEVEL1) show_add("BOOT跳转RX检验成功！");
                        return true;
                    }
                }
                Delay(500);
            }
            return false;
        }

        // 处理读取硬件版本的校验，成功读取硬件信息则返回TRUE
        public bool SerialPort_CheckVersion(ref string MarkingCode, ref int version)
        {
            // Sends command 0x21. On a valid reply it fills MarkingCode from reply bytes 4..7 and
            // version from bytes 8..9. Both ref values are left untouched when it returns false.
            byte CMD = 0x21;
            BYTE_CNT = 0;
            byte[] data = new byte[] {  0x0F, 0x15, CMD, 0x0A,
                                        (byte)'R', (byte)'E', (byte)'V', (byte)'E',
                                        0x00, 0x00,0x00, 0x00
                                     };
            data[0] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
            int DataLen = data.Length;
            // The length byte becomes 12, the size of this template, and the CRC goes into bytes
            // 10 and 11.
            data[3] = (byte)DataLen;

            byte[] check = Modbus_CheckSum(data, DataLen - 2);
            data[DataLen - 2] = check[0];
            data[DataLen - 1] = check[1];
            int count = 0;
            // Sends up to five times. A timeout on the 20th 10 ms poll triggers a resend while
            // count < 5; after the fifth timeout the loop ends and the header check below runs on
            // whatever arrived.
            while(true)
            {
                count++;    // 重试次数加一
                BYTE_CNT = 0;    // 重发前清空接收
                SerialPort_Write(0, data, data.Length);
                if (DEBUG_LEVEL1) show_add("检查硬件版本TX: " + ConvertToHexString(data, data.Length));
                bool retry = false;
                for (int i = 0; i < 20; i++)
                {
                    Delay(10);
                    if ((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                    {
                        break;
                    }
                    else if (i == 19 && count < 5)  // 超时且重试次数小于5
                    {
                        retry = true;
                        break;
                    }
                }
                if (!retry) break;
            }
            if (DEBUG_LEVEL1) show_add("检查硬件版本RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
            {
                
                if (BYTE_RCV[0] != SlaveAddr ||
                    BYTE_RCV[1] != 0x15 ||
                    BYTE_RCV[2] != (CMD | 0xC0) ||
                    BYTE_RCV[3] != BYTE_CNT)
                {
                    if (DEBUG_LEVEL1) show_add("检查硬件版本RX检验失败！");
                } 
                else
                {
                    byte[] data1 = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        data1[i] = BYTE_RCV[4 + i];
                    }
                    // The four marking-code bytes are decoded with the system's default code page.
                    // BootStart compares the result with the comboBox_markingcode text, such as
                    // "8603".
                    MarkingCode = Encoding.Default.GetString(data1);

                    byte[] data2 = new byte[2];
                    for (int i = 0; i < 2; i++)
                    {
                        data2[i] = BYTE_RCV[8 + i];
                    }
                    // The version is big-endian: reply bytes 0x00 0x02 give 2.
                    version = (data2[0] << 8) | (data2[1]);
                    
                    if (DEBUG_LEVEL1) show_add("检查硬件版本RX检验成功");
                    return true;
                }
            }
            return false;
        }

        // 处理擦除APP空间的校验，成功执行CMD返回TRUE
        public bool SerialPort_EraseApp(int AppSize)
        {
            // Sends command 0x22 with the application size once, without resending, and waits up
            // to 5 × 100 ms for the reply. Success needs only a valid reply header.
            byte CMD = 0x22;
            BYTE_CNT = 0;
            byte[] data = new byte[] {  0x0F, 0x15, CMD, 0x0A,
                                        (byte)'R', (byte)'E', (byte)'V', (byte)'E',
                                        0x00, 0x00, 0x00, 0x00
                                     };
            // The template is rewritten from the start: address, 0x15, command, a provisional
            // length of 12, then AppSize high byte first. For example, 5000 = 0x00001388 gives 00
            // 00 13 88.
            int index = 0;
            // 地址
            data[index++] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
            // CMD
            data[index++] = 0x15;
            data[index++] = CMD;
            // 数据域长度
            data[index++] = 12;
            // 数据域
            data[index++] = (byte)((AppSize >> 24) & 0xFF);
            data[index++] = (byte)((AppSize >> 16) & 0xFF);
            data[index++] = (byte)((AppSize >> 8) & 0xFF);
            data[index++] = (byte)((AppSize >> 0) & 0xFF);

            // index is 8 after the size, so the frame is 10 bytes. Byte 3 is overwritten with 10,
            // the CRC fills bytes 8 and 9, and the template's last two bytes are not sent.
            int DataLen = (index + 2);
            data[3] = (byte)DataLen;

            byte[] check = Modbus_CheckSum(data, DataLen - 2);
            data[DataLen - 2] = check[0];
            data[DataLen - 1] = check[1];

            SerialPort_Write(0, data, DataLen);
            if (DEBUG_LEVEL1) show_add("擦除APP空间TX: " + ConvertToHexString(data, DataLen));

            for (int i = 0; i < 5; i++)
            {
                Delay(100);
                if ((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                {
                    break;
                }
            }
            if (DEBUG_LEVEL1) show_add("擦除APP空间RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
            {
                if (BYTE_RCV[0] != SlaveAddr ||
                    BYTE_RCV[1] != 0x15 ||
                    BYTE_RCV[2] != (CMD | 0xC0) ||
                    BYTE_RCV[3] != BYTE_CNT)
                {
                    if (DEBUG_LEVEL1) show_add("擦除APP空间失败！");
                }
                else
                {
                    if (DEBUG_LEVEL1) show_add("擦除APP空间成功！");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the image in 128-byte chunks with command 0x23, each frame carrying the chunk's
        /// offset, and stops at the first rejected chunk. The progress maximum is AppSize, or
        /// AppSize * 2 when full verification will follow and fill the second half.
        /// </summary>
        public bool SerialPort_WriteAppData(byte[] AppData, int AppSize)
        {
            byte CMD = 0x23;
            int WriteAddr = 0;
            progressBar1.Maximum = AppSize;
            if (checkBox_allcheck.Checked)
            {
                progressBar1.Maximum = AppSize * 2;
            }
            do
            {
                BYTE_CNT = 0;
                // Each frame is 139 bytes: address, 0x15, command, length, four offset bytes, the
                // 0x80 chunk size, 128 data bytes and two CRC bytes.
                byte[] data = new byte[(0x80 + 11)];
                int index = 0;
                // 地址
                data[index++] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
                // CMD
                data[index++] = 0x15;
                data[index++] = CMD;
                // 数据域长度
                data[index++] = (byte)(0x80 + 11);
                // 数据域
                data[index++] = (byte)((WriteAddr >> 24) & 0xFF);
                data[index++] = (byte)((WriteAddr >> 16) & 0xFF);
                data[index++] = (byte)((WriteAddr >> 8) & 0xFF);
                data[index++] = (byte)((WriteAddr >> 0) & 0xFF);
                data[index++] = 0x80;

                if (DEBUG_LEVEL1) show_add(string.Format("正在写入地址: 0x{0:X8}, 长度: 128字节", WriteAddr));
                // 写入128字节
                for (int j = 0; j < 128; j++)
                {
                    // The last chunk stops at AppSize. Its remaining bytes stay zero from the new
                    // array, and the chunk-size byte still says 0x80. With AppSize 300, frames go
                    // at offsets 0, 128 and 256, and the last one holds 44 file bytes and 84
                    // zeros.
                    if (WriteAddr + j >= AppSize) break;
                    data[index++] = AppData[WriteAddr + j];
                }

                // Always 139, so the length byte and CRC positions are the same for a short last
                // chunk.
                int DataLen = data.Length;
                data[3] = (byte)DataLen;

                byte[] check = Modbus_CheckSum(data, DataLen - 2);
                data[DataLen - 2] = check[0];
                data[DataLen - 1] = check[1];

                int count = 0;
                // Resend loop. A frame is sent up to five times, each time waiting 20 × 10 ms, and
                // each timeout before the fifth send bumps the status-bar retry counter.
                while (true)
                {
                    count++;
                    BYTE_CNT = 0;    // 重发前清空接收
                    SerialPort_Write(0, data, data.Length);
                    if (DEBUG_LEVEL1)
                    {
                        show_add($"第{count}次尝试写入...");
                        show_add("循环写入TX: " + ConvertToHexString(data, data.Length));
                    }

                    bool retry = false;
                    for (int i1 = 0; i1 < 20; i1++)
                    {
                        Delay(10);
                        if ((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                        {
                            break;
                        }

                        else if (i1 == 19 && count < 5)
                        {
                            if (DEBUG_LEVEL1) show_add($"等待响应超时，准备第{count + 1}次重试");
                            Show_RetryTimes();
                            retry = true;
                            break;
                        }
                    }
                    if (!retry) break;
                }

                if (DEBUG_LEVEL1) show_add("循环写入RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));

                // A bad header ends the whole transfer at this offset.
                if (BYTE_RCV[0] != SlaveAddr ||
                    BYTE_RCV[1] != 0x15 ||
                    BYTE_RCV[2] != (CMD | 0xC0) ||
                    BYTE_RCV[3] != BYTE_CNT)
                {
                    if (DEBUG_LEVEL1)
                    {
                        show_add($"循环写入帧校验失败！WriteAddr=0x{WriteAddr:X8}");
                        show_add($"接收数据异常: SlaveAddr={BYTE_RCV[0]:X2}, CMD={BYTE_RCV[2]:X2}");
                    }
                    return false;
                }
                else
                {
                    // Reply bytes 8 and 9 must be 0x4F 0x4B for the chunk to count as written;
                    // anything else stops the transfer.
                    if (BYTE_RCV[8] == 0x4F && BYTE_RCV[9] == 0x4B)
                    {
                        if (DEBUG_LEVEL1) show_add($"循环写入成功！WriteAddr=0x{WriteAddr:X8}");
                    }
                    else
                    {
                        if (DEBUG_LEVEL1)
                        {
                            show_add($"循环写入FLASH失败！WriteAddr=0x{WriteAddr:X8}");
                            show_add($"接收到的响应: {(char)BYTE_RCV[8]}{(char)BYTE_RCV[9]}");
                        }
                        return false;
                    }
                }
                // Progress shows the offset of the chunk just confirmed, so it lags one chunk
                // behind. BootStart sets the bar to Maximum at the end.
                progressBar1.Value = WriteAddr;
                WriteAddr += 0x80;
                Delay(10);
            } while (WriteAddr < AppSize);

            return true;
        }

        // 处理读取BIN文件的校验，成功读取则返回TRUE
        public bool SerialPort_CheckAppData(byte[] AppData, int AppSize)
        {
            // Sends the image again in the same 139-byte layout, with command 0x24, for the device
            // to compare. Each chunk's reply needs 0x4F 0x4B at bytes 8 and 9. Progress fills the
            // second half of a bar whose maximum is AppSize * 2.
            byte CMD = 0x24;
            int ReadAddr = 0;

            progressBar1.Maximum = AppSize * 2;
            do
            {
                BYTE_CNT = 0;
                int DataLen = (11 + 0x80);
                byte[] data = new byte[DataLen];
                int index = 0;
                // 地址
                data[index++] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
                // CMD
                data[index++] = 0x15;
                data[index++] = CMD;
                // 数据域长度
                data[index++] = (byte)DataLen;
                // 数据域
                data[index++] = (byte)((ReadAddr >> 24) & 0xFF);
                data[index++] = (byte)((ReadAddr >> 16) & 0xFF);
                data[index++] = (byte)((ReadAddr >> 8) & 0xFF);
                data[index++] = (byte)((ReadAddr >> 0) & 0xFF);
                data[index++] = 0x80;

                for (int j = 0; j < 128; j++)
                {
                    if (ReadAddr + j >= AppSize) break;
                    data[index++] = AppData[ReadAddr + j];
                }

                data[3] = (byte)DataLen;

                byte[] check = Modbus_CheckSum(data, DataLen - 2);
                data[DataLen - 2] = check[0];
                data[DataLen - 1] = check[1];

                int count = 0;
                while (true)
                {
                    count++;
                    BYTE_CNT = 0;    // 重发前清空接收
                    SerialPort_Write(0, data, data.Length);
                    if (DEBUG_LEVEL1) show_add("循环检验TX: " + ConvertToHexString(data, data.Length));
                    bool retry = false;
                    // Counts down from 19, so the last poll is i == 0. The timing matches the 20 ×
                    // 10 ms wait of the write step.
                    for (int i = 19; i >= 0; i--)
                    {
                        Delay(10);
                        if ((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                        {
                            break; // 正确应答
                        }
                        else if (i == 0 && count < 5)
                        {
                            Show_RetryTimes();
                            retry = true;
                            break; // 超时
                        }
                    }
                    if (!retry) break;
                } 

                if (DEBUG_LEVEL1) show_add("循环检验RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
                if (BYTE_RCV[0] != SlaveAddr ||
                    BYTE_RCV[1] != 0x15 ||
                    BYTE_RCV[2] != (CMD | 0xC0) ||
                    BYTE_RCV[3] != BYTE_CNT)
                {
                    if (DEBUG_LEVEL1) show_add("循环检验失败！WriteAddr=" + ReadAddr);
                    return false;
                }
                else
                {
                    if (BYTE_RCV[8] == 0x4F && BYTE_RCV[9] == 0x4B)
                    {
                        if (DEBUG_LEVEL1) show_add("循环检验成功！WriteAddr=" + ReadAddr);
                    }
                    else
                    {
                        if (DEBUG_LEVEL1) show_add("循环检验FLASH失败！WriteAddr=" + ReadAddr);
                        return false;
                    }
                }
                // Adding AppSize puts this step's progress after the write step's. For example,
                // AppSize 300 and ReadAddr 128 give 428 of 600.
                progressBar1.Value = AppSize + ReadAddr;
                ReadAddr += 0x80;
                Delay(10);
            } while (ReadAddr < AppSize);

            return true;
        }

        // 处理APP校验的校验，成功校验后允许APP启动是返回TRUE
        public bool SerialPort_AppCheckSum(int AppSize, ushort AppCheckSum)
        {
            // Sends command 0x25 with the image size and its 16-bit CRC, then waits up to 30 × 10
            // ms without resending. Success needs a valid header and 0x4F 0x4B at reply bytes 4
            // and 5.
            byte CMD = 0x25;
            BYTE_CNT = 0;
            if (DEBUG_LEVEL1) show_add($"开始校验APP数据: 大小={AppSize}字节, 校验值=0x{AppCheckSum:X4}");

            byte[] data = new byte[12];
            int index = 0;
            // 地址
            data[index++] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
            // CMD
            data[index++] = 0x15;
            data[index++] = CMD;
            // 数据域长度
            data[index++] = 12;
            // 数据域
            data[index++] = (byte)((AppSize >> 24) & 0xFF);
            data[index++] = (byte)((AppSize >> 16) & 0xFF);
            data[index++] = (byte)((AppSize >> 8) & 0xFF);
            data[index++] = (byte)((AppSize >> 0) & 0xFF);
            // The checksum goes high byte first, unlike the frame CRC: 0x1234 is sent as 12 34.
            data[index++] = (byte)((AppCheckSum >> 8) & 0xFF);
            data[index++] = (byte)((AppCheckSum >> 0) & 0xFF);

            // The CRC covers the ten bytes written so far, and index then reaches 12. That matches
            // the length byte set above, so this frame needs no length fix-up.
            byte[] check = Modbus_CheckSum(data, index);
            data[index++] = check[0];
            data[index++] = check[1];

            SerialPort_Write(0, data, index);
            if (DEBUG_LEVEL1) show_add("APP校验TX: " + ConvertToHexString(data, index));

            for (int i = 0; i < 30; i++)
            {
                Delay(10);
                if ((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                {
                    break; // 正确应答
                }
                if (DEBUG_LEVEL1 && i == 29) show_add("等待校验响应超时");
            }

            if (DEBUG_LEVEL1) show_add("APP校验RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
            if (BYTE_RCV[0] != SlaveAddr ||
                BYTE_RCV[1] != 0x15 ||
                BYTE_RCV[2] != (CMD | 0xC0) ||
                BYTE_RCV[3] != BYTE_CNT)
            {
                if (DEBUG_LEVEL1) 
                {
                    show_add("APP校验帧格式错误");
                    show_add($"接收数据异常: SlaveAddr={BYTE_RCV[0]:X2}, CMD={BYTE_RCV[2]:X2}");
                }
                return false;
            }
            else
            {
                if (BYTE_RCV[4] == 0x4F && BYTE_RCV[5] == 0x4B)
                {
                    if (DEBUG_LEVEL1) show_add("APP校验成功");
                    return true;
                }
                
                else
                {
                    if (DEBUG_LEVEL1) 
                    {
                        show_add("APP校验失败");
                        show_add($"接收到的响应: {(char)BYTE_RCV[4]}{(char)BYTE_RCV[5]}");
                    }
                    return false;
                }
            }
        }

        // 处理APP跳转的校验，成功跳转则返回TRUE
        public bool SerialPort_Clear2Jump()
        {
            // Sends command 0x26 with three payload bytes once and waits up to 20 × 10 ms. Success
            // needs a valid header and 0x4F 0x4B at reply bytes 4 and 5.
            byte CMD = 0x26;
            BYTE_CNT = 0;
            byte[] data = new byte[] {  0x0F, 0x15, CMD, 0x0A,
                                        (byte)'R', (byte)'E', (byte)'V', (byte)'E',
                                        0x00, 0x00, 0x00, 0x00
                                     };
            int index = 0;
            // 地址
            data[index++] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
            // CMD
            data[index++] = 0x15;
            data[index++] = CMD;
            // 数据域长度
            data[index++] = 12;
            // 数据域
            data[index++] = (byte)'C';
            data[index++] = (byte)'E';
            data[index++] = 0;
            // index is 7 after the payload, so the frame is 9 bytes: byte 3 becomes 9 and the CRC
            // sits in bytes 7 and 8.
            int DataLen = (index + 2);
            data[3] = (byte)DataLen;

            byte[] check = Modbus_CheckSum(data, DataLen - 2);
            data[DataLen - 2] = check[0];
            data[DataLen - 1] = check[1];

            SerialPort_Write(0, data, DataLen);
            if (DEBUG_LEVEL1) show_add("APP跳转TX: " + ConvertToHexString(data, DataLen));

            for (int i = 0; i < 20; i++)
            {
                Delay(10);
                if ((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                {
                    break;
                }
            }
            if (DEBUG_LEVEL1) show_add("APP跳转RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
            {
                if (BYTE_RCV[0] != SlaveAddr ||
                    BYTE_RCV[1] != 0x15 ||
                    BYTE_RCV[2] != (CMD | 0xC0) ||
                    BYTE_RCV[3] != BYTE_CNT)
                {
                    if (DEBUG_LEVEL1) show_add("APP跳转失败！");
                }
                else
                {
                    if (BYTE_RCV[4] == 0x4F && BYTE_RCV[5] == 0x4B)
                    {
                        if (DEBUG_LEVEL1) show_add("APP跳转成功！");
                        return true;
                    }
                    else
                    if (DEBUG_LEVEL1) show_add("APP跳转失败！");
                }
            }
            return false;
        }

        // 确认升级结果，APP正常运行则返回TRUE
        public bool SerialPort_Confirm()
        {
            // Up to ten attempts of command 0x27, one second apart, sent at the application baud
            // rate. An attempt fails on a bad header, and a valid one whose bytes 4..7 match the
            // check below is also taken as failure.
            for (int j = 0; j < 10; j++)
            {
                byte CMD = 0x27;
                BYTE_CNT = 0;
                byte[] data = new byte[] {  0x0F, 0x15, CMD, 0x0A,
                                            (byte)'R', (byte)'E', (byte)'V', (byte)'E',
                                            0x00, 0x00, 0x00, 0x00
                                         };
                int index = 0;
                // 地址
                data[index++] = (byte)Convert.ToInt64(textBox_Addr.Text, 16);
                // CMD
                data[index++] = 0x15;
                data[index++] = CMD;
                // 数据域长度
                data[index++] = 12;
                // 数据域
                data[index++] = (byte)'C';
                data[index++] = (byte)'H';
                data[index++] = (byte)'E';
                data[index++] = (byte)'C';
                data[index++] = (byte)'K';
                data[index++] = 0;

                // Six payload bytes leave index at 10, so the frame is 12 bytes.
                int DataLen = (index + 2);
                data[3] = (byte)DataLen;

                byte[] check = Modbus_CheckSum(data, DataLen - 2);
                data[DataLen - 2] = check[0];
                data[DataLen - 1] = check[1];

                SerialPort_Write(0, data, DataLen);
                if (DEBUG_LEVEL1) show_add("确认升级结果TX: " + ConvertToHexString(data, DataLen));

                for (int i = 0; i < 20; i++)
                {
                    Delay(10);
                    if ((BYTE_CNT > 3) && (BYTE_CNT >= BYTE_RCV[3]))
                    {
                        break;
                    }
                }
                if (DEBUG_LEVEL1) show_add("确认升级结果RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
                {
                    if (BYTE_RCV[0] != SlaveAddr ||
                        BYTE_RCV[1] != 0x15 ||
                        BYTE_RCV[2] != (CMD | 0xC0) ||
                        BYTE_RCV[3] != BYTE_CNT)
                    {
                        if (DEBUG_LEVEL1) show_add("确认升级结果失败！");
                    }
                    else
                    {
                        // These four reply bytes equal the ones the jump-to-boot request carries
                        // at offsets 4..7. The code reads that match as the device having returned
                        // to its boot loader, which counts as a failed upgrade.
                        if (BYTE_RCV[4] == 0x42 && BYTE_RCV[5] == 0x4F && BYTE_RCV[6] == 0x4F && BYTE_RCV[7] == 0x54)
                        {
                            if (DEBUG_LEVEL1) show_add("APP运行失败，程序返回BOOT状态，升级失败！");
                        }
                        else
                        {
                            if (DEBUG_LEVEL1) show_add("APP运行顺利，升级成功！");
                            return true;
                        }
                    }
                }
                Delay(1000);
            }
            return false;
        }

        private void Form1_SizeChanged(object sender, EventArgs e)
        {
        }

        // 功能函数：Modbus校验算法
        private byte[] Modbus_CheckSum(byte[] data, int len)
        {
            // Standard Modbus CRC-16. It starts at 0xFFFF, XORs each byte in, and shifts right
            // eight times, XORing 0xA001 whenever the bit shifted out is 1. Only the first len
            // bytes count, so callers pass the frame length minus the two CRC bytes. The result
            // comes back low byte first, the order Modbus puts on the wire.
            ushort CRC16 = 0xFFFF;
            byte CRC16_msb, CRC16_lsb;
            for (int i = 0; i < len; i++)
            {
                CRC16 ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    CRC16 = (CRC16 & 1) > 0 ? (ushort)((CRC16 >> 1) ^ 0xA001) : (ushort)(CRC16 >> 1);
                }
            }
            CRC16_msb = (byte)((CRC16 & 0xFF00) >> 8); 
            CRC16_lsb = (byte)(CRC16 & 0x00FF); 
            return new byte[] { CRC16_lsb, CRC16_msb };
        }

        // 功能函数：显示16进制数
        private string hexstring(int hex)
        {
            // Pads with zeros and keeps the last two hex digits: 5 gives "05", 0xAB gives "AB" and
            // 0x1A5 gives "A5".
            string str = hex.ToString("X");
            str = "00" + str;
            return str.Substring(str.Length - 2, 2);
        }

        // 功能函数：显示16字符
        private string array_hexstring(byte[] bytes, int len)
        {
            // Same output format as ConvertToHexString, built from hexstring; it produces the raw
            // trace lines.
            string str = "";
            for (int i = 0; i < len; i++)
            {
                str += hexstring(bytes[i]);
                str += " ";
            }
            return str;
        }

        // 处理串口收到的数据
        private void DataReceived(SerialPort port)
        {
            // Runs on the serial port's event thread, or on the UI thread from timer1_Tick under
            // Mono. It appends every available byte to BYTE_RCV at BYTE_CNT, and the protocol
            // methods poll BYTE_CNT from the UI thread to watch the reply grow.
            int n = port.BytesToRead;
            byte[] buf = new byte[n];
            port.Read(buf, 0, n);
            for (int i = 0; i < buf.Length; i++)
            {
                BYTE_RCV[BYTE_CNT++] = buf[i];
                // Wraps the index at 1024, so a reply longer than the buffer overwrites its own
                // start.
                BYTE_CNT %= BYTE_CNT_MAXLEN;
            }
            if (DEBUG_LEVEL2) show_add("SerialPort_Read: " + array_hexstring(buf, buf.Length));
        }

        /// <summary>
        /// Handler wired in the designer. SerialPort raises this event on a secondary thread, so
        /// BYTE_RCV and BYTE_CNT are touched from both that thread and the UI thread.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            DataReceived(serialPort1);
        }

        private void listbox_show()
        {
            // Moves every non-empty slot of str_show into listBox1 in slot order and empties the
            // slots. It then scrolls to the last line unless a recent click set click_timeout,
            // which counts down once per flush.
            if (show_flg != 0)
            {
                lock (str_show)
                {
                    show_flg = 0;
                    for(int i = 0; i < 10; i++)
                    {
                        if (!string.IsNullOrEmpty(str_show[i]))
                        {
                            listBox1.Items.Add(str_show[i]);
                            str_show[i] = "";
                        }
                    }
                    show_cnt = 0;
                }
                // Selecting the last item on each flush is what keeps the log scrolled to the
                // bottom.
                if (click_timeout == 0)
                {
                    listBox1.SelectedIndex = listBox1.Items.Count - 1;
                    listBox1.TopIndex = listBox1.Items.Count - 1;
                }
                else
                {
                    click_timeout --;
                }
            }
        }

        /// <summary>
        /// Runs every 100 ms once Form1_Load has set the interval. It is the only path by which
        /// lines queued from the serial thread reach the list box.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Mono的SerialPort不触发DataReceived事件，由定时器读取串口数据
            if (Type.GetType("Mono.Runtime") != null && serialPort1.IsOpen && serialPort1.BytesToRead > 0)
                DataReceived(serialPort1);
            listbox_show();
        }

        /// <summary>
        /// Copies the clicked line to the clipboard and pauses auto-scroll for 3000 flushes, so the
        /// selection stays put.
        /// </summary>
        private void listBox1_MouseClick(object sender, MouseEventArgs e)
        {
            click_timeout = 3000;
            if (listBox1.SelectedIndex >= 0)
            {
                Clipboard.Clear();
                Clipboard.SetText(listBox1.Items[listBox1.SelectedIndex].ToString());
            }
        }

        /// <summary>
        /// Resumes auto-scroll at the next flush.
        /// </summary>
        private void listBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            click_timeout = 0;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            listBox1.Items.Clear();
        }

        // ↑↑↑ 数据收发相关

        // ↓↓↓ 串口选择相关

        private void SerialPort_Write(int channel, byte[] bytes, int len)
        {
            // Does nothing when the port is closed, and swallows write exceptions. Either way, a
            // failed send shows up only as a reply timeout in the calling step.
            if (!serialPort1.IsOpen)
                return;
            try
            {
                serialPort1.Write(bytes, 0, len);
                if (DEBUG_LEVEL2) show_add("SerialPort_Write:" + array_hexstring(bytes, len));
            }
            catch
            {
            }
        }

        private void send_hexstring(string hexstr)
        {
            // Parses space-separated hex tokens such as "0F 15 20" into bytes and sends them,
            // clearing BYTE_CNT first so the reply starts at index 0. Fewer than three tokens send
            // nothing, and the 500-byte buffer bounds the token count.
            byte[] sendbytes = new byte[500];

            string[] strList = hexstr.Split(' ');
            if (strList.Length < 3)
            {
                // 长度不够。
            }
            else
            {
                for (int i = 0; i < strList.Length; i++)
                {
                    sendbytes[i] = (byte)int.Parse(strList[i], System.Globalization.NumberStyles.HexNumber);
                }
                BYTE_CNT = 0;
                SerialPort_Write(0, sendbytes, strList.Length);
            }
        }

        // 功能函数：非阻塞式延时
        static void Delay(int milliSecond)
        {
            // Busy-waits on Environment.TickCount while calling Application.DoEvents. Timer ticks,
            // log flushes and clicks therefore keep being handled during every protocol wait,
            // which is why button_start_Click disables the run controls first.
            int tickcount = System.Environment.TickCount;
            while (Math.Abs(System.Environment.TickCount - tickcount) < milliSecond)
            {
                Application.DoEvents();
            }
        }

        // 功能函数：是否跳转到BOOT
        bool check_bootstate(byte[] bytes, byte cmd, byte data)
        {
            // True when byte 2 equals cmd and byte 5 equals data; bytes must hold at least six
            // entries.
            if ((bytes[2] == cmd) && (bytes[5] == data))
                return true;
            return false;
        }

        // 检验密码
        bool check_password(string data)
        {
            // Drops trailing spaces, parses the space-separated hex tokens into num and tests
            // fixed positions: 7 = 0xA4, 9 = 0x21, 12 = 0x04 and 13 = 0x8A. Fewer than two tokens
            // return false. Positions past the parsed tokens read as 0, and more than 100 tokens
            // do not fit num.
            int[] num = new int[100];
            string str0 = data;
            while(str0.Substring(str0.Length-1, 1) == " ")
                str0 = str0.Substring(0, str0.Length-1);

            string[] strList = str0.Split(' ');
            if (strList.Length < 2)
            {
                return false;
            }

            for (int i = 0; i < strList.Length; i++)
            {
                num[i] = int.Parse(strList[i], System.Globalization.NumberStyles.HexNumber);
            }
            if (
                (num[7] == 0xA4) &&
                (num[9] == 0x21) &&
                (num[12] == 0x04) &&
                (num[13] == 0x8A) 
               )
                return true;

            return false;
        }

        // 检验数据更新
        bool check_dataupdate(string data, int frame_current)
        {
            // Same parsing as check_password. It then needs 0xA4 at position 7, 0x22 at 9,
            // frame_current's high and low bytes at 10 and 11, and 0x8A at 12. For frame_current
            // 0x0105, positions 10 and 11 must be 01 and 05.
            int[] num = new int[100];
            string str0 = data;
            while (str0.Substring(str0.Length - 1, 1) == " ")
                str0 = str0.Substring(0, str0.Length - 1);

            string[] strList = str0.Split(' ');
            if (strList.Length < 2)
            {
                return false;
            }

            for (int i = 0; i < strList.Length; i++)
            {
                num[i] = int.Parse(strList[i], System.Globalization.NumberStyles.HexNumber);
            }
            if (
                (num[7] == 0xA4) &&
                (num[9] == 0x22) &&
                (num[10] == ((frame_current >> 8) & 0xFF)) &&
                (num[11] == ((frame_current >> 0) & 0xFF)) &&
                (num[12] == 0x8A)
               )
                return true;
            return false;
        }

        // 检验程序运行
        bool check_apprun(string data)
        {
            // Same parsing; it needs 0xA4 at position 7, 0x23 at 9 and 0x8A at 10.
            int[] num = new int[100];
            string str0 = data;
            while (str0.Substring(str0.Length - 1, 1) == " ")
                str0 = str0.Substring(0, str0.Length - 1);

            string[] strList = str0.Split(' ');
            if (strList.Length < 2)
            {
                return false;
            }

            for (int i = 0; i < strList.Length; i++)
            {
                num[i] = int.Parse(strList[i], System.Globalization.NumberStyles.HexNumber);
            }
            if (
                (num[7] == 0xA4) &&
                (num[9] == 0x23) &&
                (num[10] == 0x8A)
               )
                return true;
            return false;
        }

        // 检验进入BOOT应答
        bool check_gotoboot(string data, int bmsid)
        {
            // Same parsing; bmsid must appear at both positions 7 and 12, with 0x11 at 9 and 0x8A
            // at 10.
            int[] num = new int[100];
            string str0 = data;
            while (str0.Substring(str0.Length - 1, 1) == " ")
                str0 = str0.Substring(0, str0.Length - 1);

            string[] strList = str0.Split(' ');
            if (strList.Length < 2)
            {
                return false;
            }

            for (int i = 0; i < strList.Length; i++)
            {
                num[i] = int.Parse(strList[i], System.Globalization.NumberStyles.HexNumber);
            }
            if (
                (num[7] == bmsid) &&
                (num[9] == 0x11) &&
                (num[10] == 0x8A) &&
                (num[12] == bmsid)
               )
                return true;

            return false;
        }

        // 产生发送指令
        string get_sendstr(int cmd, int frame_num, int frame_all, byte[] bytes)
        {
            // Builds a 75-entry frame as a hex string. The frame is 0x3C, 0x00, cmd, 0x02, 0x4B,
            // then frame_num and frame_all high byte first, 64 payload bytes, a checksum, and
            // 0x3E. Bytes are separated by single spaces with no trailing space, in the form
            // send_hexstring parses.
            string str = "";
            int[] strchr = new int[100];
            int index = 0;
            int value = 0;

            strchr[index++] = 0x3C;
            strchr[index++] = 0x00;
            strchr[index++] = cmd;
            strchr[index++] = 0x02;
            strchr[index++] = 0x4B;
            strchr[index++] = ((frame_num >> 8) & 0xFF);
            strchr[index++] = ((frame_num >> 0) & 0xFF);
            strchr[index++] = ((frame_all >> 8) & 0xFF);
            strchr[index++] = ((frame_all >> 0) & 0xFF);
            // Payload bytes past 64 are dropped, and a shorter array is zero-filled up to 64.
            for (int i = 0; i < 64; i++)
            {
                if (i < bytes.Length) strchr[index++] = bytes[i];
                else strchr[index++] = 0;
            }
            // The checksum is the sum of all 73 preceding entries modulo 256. hexstring keeps only
            // the last two hex digits of each entry, so cmd is expected to be 0..255.
            for (int i = 0; i < index; i++)
            {
                value += strchr[i];
                value &= 0xFF;
            }
            strchr[index++] = value;
            strchr[index++] = 0x3E;

            for (int i = 0; i < index; i++)
            {
                str = str + hexstring(strchr[i]) + " ";
            }
            str = str.Substring(0, str.Length - 1);
            return str;
        }

        // 读取文件数据
        void readFile()
        {
            // Reads UPDATE.BIN from the application directory into a local array; FileMode.Open
            // makes a missing file throw here.
            FileStream fs = new FileStream(System.AppDomain.CurrentDomain.BaseDirectory+"\\UPDATE.BIN", FileMode.Open);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, bytes.Length);
            fs.Close();
        }

        byte hex2chr(byte hex)
        {
            // Maps 0..9 to the ASCII codes of '0'..'9' and 10..15 to 'A'..'F', so 11 gives 0x42
            // ('B'). Inputs above 15 go past 'F'.
            if (hex <= 9)
            {
                return (byte)(hex + '0');
            }
            else
            {
                return (byte)(hex + 'A' - 10);
            }
        }

        List<string> CmdsReturn()
        {
            // Returns every line of cmds.txt in the application directory, decoded with the system
            // default code page; the file must exist.
            List<string> infors = new List<string>();

            StreamReader sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "\\cmds.txt", Encoding.Default);
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                infors.Add(line);
            }
            sr.Close();
            return infors;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // DebugEnabled is saved first, then the connection settings with a second Save. The
            // port is stored as its bare name, so Form1_Load can match it against a rebuilt list
            // whose descriptions may differ.
            Properties.Settings.Default.DebugEnabled = cb_isdebug.Checked;
            Properties.Settings.Default.Save();

            Properties.Settings.Default.com = ExtractPortName(com_port.Text);
            Properties.Settings.Default.addr = textBox_Addr.Text;
            Properties.Settings.Default.baud = comboBox_BaudRate.SelectedIndex;
            Properties.Settings.Default.MarkCode = comboBox_markingcode.Text;
            Properties.Settings.Default.IapProtocal = comboBox_protocal.Text;

            Properties.Settings.Default.Save();

            timer1.Stop();
            serialPort1.Close();
        }

        /// <summary>
        /// 字符串转为Stream
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static MemoryStream StringToStream(string s)
        {
            // UnicodeEncoding here is UTF-16 little-endian, and GetBytes adds no byte-order mark:
            // "ab" becomes the four bytes 61 00 62 00.
            System.Text.UnicodeEncoding encoding = new UnicodeEncoding();

            return new MemoryStream(encoding.GetBytes(s));
        }

        /// <summary>
        /// Stream转为字符串
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static string StreamToString(Stream stream)
        {
            // Reads from the stream's current position to the end. StreamReader detects a
            // byte-order mark and otherwise decodes as UTF-8.
            var streamReader = new StreamReader(stream);
            return streamReader.ReadToEnd();
        }

        /// <summary>
        /// 字符串转字节数组
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string s)
        {
            // Same UTF-16 little-endian bytes as StringToStream, returned as an array.
            UnicodeEncoding encoding = new UnicodeEncoding();

            return encoding.GetBytes(s);
        }
        /// <summary>
        /// 字节数组转字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] bytes)
        {
            // Decodes UTF-16 little-endian bytes, the inverse of StringToByteArray.
            UnicodeEncoding encoding = new UnicodeEncoding();

            return encoding.GetString(bytes);
        }


        /// <summary>
        /// Sets every byte of buff to hex.
        /// </summary>
        private void fill_buffer(byte[] buff, byte hex)
        {
            for (int i = 0; i < buff.Length; i++)
            {
                buff[i] = hex;
            }
        }

        private void Clear_BYTE_RCV()
        {
            // Unlike the plain BYTE_CNT = 0 in the protocol methods, this also zeroes the buffer.
            // The fixed-offset checks in the button handlers then cannot pass on bytes left over
            // from an earlier reply.
            BYTE_CNT = 0;
            fill_buffer(BYTE_RCV, 0);
        }

        // 从显示的端口名称中提取实际端口名
        private string ExtractPortName(string portDisplay)
        {
            // Returns the text before the first " (": "COM20 (USB Serial Port)" gives "COM20". A
            // bare name such as "COM3" passes through, null or empty input gives an empty string,
            // and a " (" at position 0 is ignored.
            if (string.IsNullOrEmpty(portDisplay))
                return string.Empty;
            
            // 查找" ("的位置
            int spaceIndex = portDisplay.IndexOf(" (");
            if (spaceIndex > 0)
            {
                return portDisplay.Substring(0, spaceIndex);
            }
            
            return portDisplay;
        }

        // 打开端口，返回端口是否打开成功
        private bool serialPort_Open(string portDisplay, int BaudRate)
        {
            // Reopens serialPort1 on the port named in portDisplay, with 8 data bits, no parity
            // and one stop bit. The upgrade sequences call it again mid-run to switch baud rates.
            // Any error, such as a busy or missing port, is logged and reported as false.
            try
            {
                // 从显示名称中提取实际端口名
                string portName = ExtractPortName(portDisplay);
                
                // 确保端口名有效
                if (string.IsNullOrEmpty(portName))
                {
                    show_add("无效的串口名称");
                    return false;
                }
                
                // The port is closed first, because SerialPort does not allow PortName to change
                // while it is open.
                serialPort1.Close();
                serialPort1.PortName = portName;  // 使用提取的实际端口名
                serialPort1.BaudRate = BaudRate;
                serialPort1.DataBits = 8;
                serialPort1.Parity = Parity.None;
                serialPort1.StopBits = StopBits.One;
                serialPort1.Open();
                return true;
            }
            catch (Exception ex)
            {
                show_add("打开串口失败：" + ex.Message);
                return false;
            }
        }

        // 关闭端口
        private void serialPort_Close()
        {
            serialPort1.Close();
        }

        /// <summary>
        /// Repeats a voltage-read request until a 50-byte reply arrives with the expected header,
        /// 0x2A at byte 5 and 0x16 at byte 49, then logs 21 values. Attempts are unlimited, and
        /// Delay keeps the form responsive meanwhile.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (serialPort1.IsOpen == false)
            {
                show_add("请连接端口！");
                return ;
            }

            int index;
            byte[] data = new byte[50];
            bool received;

            do
            {
                index = 0;
                data[index++] = 0x68;
                data[index++] = 0x31;
                data[index++] = 0xCE;
                data[index++] = 0x68;
                data[index++] = 0xF6;
                data[index++] = 0x04;
                data[index++] = (byte)'v';
                data[index++] = (byte)'o';
                data[index++] = (byte)'l';
                data[index++] = (byte)'t';
                // The checksum is the byte sum, modulo 256, of everything before it, followed by
                // the 0x16 end byte.
                int check = 0;
                for (int i = 0; i < index; i++)
                {
                    check += data[i];
                    check &= 0xFF;
                }
                data[index++] = (byte)check;
                data[index++] = 0x16;

                Clear_BYTE_RCV();
                SerialPort_Write(0, data, index);

                received = true;
                int i1 = 0;
                // Waits up to about 1.2 s (12 polls of 100 ms) for 50 bytes before sending again.
                while (BYTE_CNT < 50)
                {
                    Delay(100);
                    if (i1++ > 10)
                    {
                        received = false;
                        break;
                    }
                }
            }
            while (
                !received ||
                (BYTE_RCV[0] != 0x68) ||
                (BYTE_RCV[1] != 0x31) ||
                (BYTE_RCV[2] != 0xCE) ||
                (BYTE_RCV[3] != 0x68) ||
                (BYTE_RCV[4] != 0xF6) ||
                (BYTE_RCV[5] != 0x2A) ||
                (BYTE_RCV[49] != 0x16)
                );

            int[] volt1 = new int[21];
            for (int i = 0; i < 21; i++)
            {
                // Each value is read big-endian from byte 6 on: bytes 0x0C 0xE4 give 3300.
                volt1[i] = (BYTE_RCV[i * 2 + 6] << 8) + (BYTE_RCV[i * 2 + 7]);
            }

            string str1 = "";
            for (int i = 0; i < 21; i++)
            {
                str1 += volt1[i].ToString() + " ";
            }


            show_add("读取成功！电压表：" + str1);
        }

        /// <summary>
        /// Same exchange pattern as button2_Click, with a different request. It waits for a 24-byte
        /// reply with 0x10 at byte 5 and 0x16 at byte 23, then decodes the 16 bytes from offset 6
        /// with the system default code page and returns them.
        /// </summary>
        private string ReadSN_MP()
        {
            int index;
            byte[] data = new byte[50];
            bool received;

            do
            {
                index = 0;
                data[index++] = 0x68;
                data[index++] = 0x31;
                data[index++] = 0xCE;
                data[index++] = 0x68;
                data[index++] = 0xF8;
                data[index++] = 0x05;
                data[index++] = (byte)'b';
                data[index++] = (byte)'m';
                data[index++] = (byte)'s';
                data[index++] = (byte)'s';
                data[index++] = (byte)'n';
                int check = 0;
                for (int i = 0; i < index; i++)
                {
                    check += data[i];
                    check &= 0xFF;
                }
                data[index++] = (byte)check;
                data[index++] = 0x16;

                Clear_BYTE_RCV();
                SerialPort_Write(0, data, index);

                received = true;
                int i1 = 0;
                while (BYTE_CNT < 24)
                {
                    Delay(100);
                    if (i1++ > 10)
                    {
                        received = false;
                        break;
                    }
                }
            }
            while (
                !received ||
                (BYTE_RCV[0] != 0x68) ||
                (BYTE_RCV[1] != 0x31) ||
                (BYTE_RCV[2] != 0xCE) ||
                (BYTE_RCV[3] != 0x68) ||
                (BYTE_RCV[4] != 0xF8) ||
                (BYTE_RCV[5] != 0x10) ||
                (BYTE_RCV[23] != 0x16)
                );

            byte[] volt1 = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                volt1[i] = (BYTE_RCV[i + 6]);
            }

            string str1 = Encoding.Default.GetString(volt1);
            show_add("读取成功：BMS_SN=" + str1);

            return str1 ;
        }
        


        // 程序打开文本框，设置按键背景颜色，防止文本显示在按键上
        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            // Colors textBox_file light green while it has focus; the two click handlers below
            // apply the same rule.
            if (textBox_file.Focused)
                textBox_file.BackColor = Color.LightGreen;
            else
                textBox_file.BackColor = Color.White;
        }

        // 程序打开文本框，设置按键背景颜色，防止文本显示在按键上
        private void textBox1_MouseClick(object sender, MouseEventArgs e)
        {
            if (textBox_file.Focused)
                textBox_file.BackColor = Color.LightGreen;
            else
                textBox_file.BackColor = Color.White;
        }

        // 程序打开文本框，设置按键背景颜色，防止文本显示在按键上
        private void textBox2_MouseClick(object sender, MouseEventArgs e)
        {
            if (textBox_file.Focused)
                textBox_file.BackColor = Color.LightGreen;
            else
                textBox_file.BackColor = Color.White;
        }

        // 进入测试模式
        private void button5_Click(object sender, EventArgs e)
        {
            // Sends the test-mode request until the reply's first eight bytes exactly match the
            // expected frame. A timeout of about 1.2 s or a mismatch sends again, with no limit on
            // attempts.
            if (serialPort1.IsOpen == false)
            {
                show_add("请连接端口！");
                return;
            }

            int index;
            byte[] data = new byte[50];

            while (true)
            {
                index = 0;
                data[index++] = 0x68;
                data[index++] = 0x31;
                data[index++] = 0xCE;
                data[index++] = 0x68;
                data[index++] = 0xFA;
                data[index++] = 0x04;
                data[index++] = (byte)'t';
                data[index++] = (byte)'e';
                data[index++] = (byte)'s';
                data[index++] = (byte)'t';
                int check = 0;
                for (int i = 0; i < index; i++)
                {
                    check += data[i];
                    check &= 0xFF;
                }
                data[index++] = (byte)check;
                data[index++] = 0x16;

                Clear_BYTE_RCV();
                SerialPort_Write(0, data, index);

                bool received = true;
                int i1 = 0;
                while (BYTE_CNT < 8)
                {
                    Delay(100);
                    if (i1++ > 10)
                    {
                        received = false;
                        break;
                    }
                }
                if (!received) continue;

                byte[] expect = new byte[] { 0x68, 0x31, 0xCE, 0x68, 0x8A, 0xFA, 0x53, 0x16 };
                bool match = true;
                for (int i = 0; i < expect.Length; i++)
                {
                    if (expect[i] != BYTE_RCV[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) break;
            }

            show_add("配置成功！进入测试模式，有效时间10分钟！");
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

        private void button2_Click_1(object sender, EventArgs e)
        {
            // Opens a .bin picker in the last used folder, or in the current directory when none
            // is saved or the folder no longer exists. The chosen folder is saved at once, not
            // only when the form closes.
            OpenFileDialog fileDialog = new OpenFileDialog();
            String selectPath;
            if(Properties.Settings.Default.path == "" || !Directory.Exists(Properties.Settings.Default.path))
            {
                selectPath = Environment.CurrentDirectory;
            }
            else
            {
                selectPath = Properties.Settings.Default.path;
            }
            fileDialog.InitialDirectory = selectPath;
            fileDialog.Filter = "升级文件|*.bin";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                textBox_file.Text = fileDialog.FileName;
                Properties.Settings.Default.path = Path.GetDirectoryName(fileDialog.FileName);
                Properties.Settings.Default.Save();
                show_add("选择文件：\"" + textBox_file.Text + "\"");
            }
        }

        private void com_Port_MouseDown(object sender, MouseEventArgs e)
        {
            // Rescans ports each time the drop-down is pressed; RefreshComPorts keeps the current
            // choice when it is still listed.
            RefreshComPorts();
        }

        private void button_reset_Click(object sender, EventArgs e)
        {
            // This button stays enabled during a run, and Delay pumps messages, so the click is
            // handled mid-transfer. Closing the port turns later writes into no-ops, and the
            // running steps then time out until a later serialPort_Open call in the sequence
            // reopens it.
            fun_reset();
            show_add("操作成功！");
        }
        
        /// <summary>
        /// Modbus-style upgrade. It reads the file, switches the device into its boot loader,
        /// checks hardware, erases, writes, optionally verifies, and sends the checksum. It then
        /// starts the application and confirms the result at the application baud rate. A failing
        /// step logs and returns, and button_start_Click then closes the port and re-enables the
        /// controls.
        /// </summary>
        private void BootStart(int BaudRate)
        {
            // 打开文件
            FileStream fileStream = new FileInfo(textBox_file.Text).OpenRead();

            int fileSize = Convert.ToInt32(fileStream.Length);			//获取长度，用来创建字节数组

            byte[] bytes = new byte[fileSize];							//创建Byte类型数组

            fileStream.Read(bytes, 0, fileSize);						//调用Read读取方法
            fileStream.Close();

            // The file CRC is kept as a number for step 6: the low-first pair {0x34, 0x12} becomes
            // 0x1234.
            byte[] check_file = Modbus_CheckSum(bytes, fileSize);
            ushort check_file16 = (ushort)((check_file[1] << 8) | (check_file[0]));

           
            show_add("升级文件：" + Path.GetFileName(textBox_file.Text) + ", 长度：" + fileSize.ToString() + "Bytes, 校验：" + ConvertToHexString(check_file, 2));

            //////////////////////////////////////////////////////////////////////////////////
            //  1、先按APP波特率发送跳转BOOT指令，再按BOOT波特率重发，确认设备进入BOOT模式
            //////////////////////////////////////////////////////////////////////////////////
            serialPort_Open(com_port.Text, (int)Convert.ToInt64(comboBox_BaudRate.Text));    // 先按实际波特率通讯
            // A failure here does not stop the run; the second attempt, at the boot baud rate,
            // decides.
            if (SerialPort_JumpToBoot())
            {
                show_add("Boot跳转成功！");
            }
            else
            {
                show_add("Boot跳转失败，查看是否在BOOT状态。");
            }
            Delay(500);

            serialPort_Open(com_port.Text, BaudRate);                                   // 再按照BOOT波特率通讯
            // This attempt, at the boot baud rate, must succeed or the run ends.
            if (SerialPort_JumpToBoot())
            {
                show_add("Boot跳转成功！");
            }
            else
            {
                show_add("Boot跳转失败！");
                return;
            }
            Delay(500);

            //////////////////////////////////////////////////////////////////////////////////
            //  2、检查硬件版本
            //////////////////////////////////////////////////////////////////////////////////

            string markingcode = "";
            int version = 0;
            if (SerialPort_CheckVersion(ref markingcode, ref version))
            {
                // Both the marking-code text and the numeric version must match. textBox_version
                // must parse as a 16-bit integer, or the exception reaches the catch in
                // button_start_Click.
                if (markingcode.Equals(comboBox_markingcode.Text) && (Convert.ToInt16(textBox_version.Text) == version))
                {
                    show_add("检查硬件版本成功！方案代码 = " + markingcode + "，硬件版本 = " + version);
                }
                else
                {
                    show_add("硬件错误，停止升级！方案代码 = " + markingcode + "，硬件版本 = " + version);
                    return;
                }
            }
            else
            {
                show_add("检查硬件版本失败！");
                return;
            }
            Delay(100);

            //////////////////////////////////////////////////////////////////////////////////
            //  3、擦除APP空间，长度为升级文件的长度
            //////////////////////////////////////////////////////////////////////////////////
            if (SerialPort_EraseApp(fileSize))
            {
                show_add("擦除APP成功！");
            }
            else
            {
                show_add("擦除APP失败！");
                return;
            }
            Delay(100);

            //////////////////////////////////////////////////////////////////////////////////
            //  4、传输APP数据。每帧长度为0x80+11，其中0x80为下载的二进制数据，
            //     11为帧头和校验
            //////////////////////////////////////////////////////////////////////////////////

            show_add("正在进行APP数据更新...");
            if (SerialPort_WriteAppData(bytes, fileSize))
            {
                show_add("APP数据写入成功！");
            }
            else
            {
                show_add("APP数据写入失败！");
                return;
            }
            Delay(100);

            //////////////////////////////////////////////////////////////////////////////////
            // 全数据校验
            //////////////////////////////////////////////////////////////////////////////////
            if (checkBox_allcheck.Checked)
            {
                //////////////////////////////////////////////////////////////////////////////////
                //  5、逐帧发送APP数据给BOOT比对
                //////////////////////////////////////////////////////////////////////////////////
                show_add("正在进行APP全数据校验...");
                // Runs only when the box is checked, the same condition under which the write step
                // doubled the progress maximum.
                if (SerialPort_CheckAppData(bytes, fileSize))
                {
                    show_add("全数据校验成功！");
                }
                else
                {
                    show_add("全数据校验失败！");
                    return;
                }
            }
            else
            {
                show_add("取消全数据校验！");
            }
            Delay(100);

            //////////////////////////////////////////////////////////////////////////////////
            //  6、写APP校验码到BOOT上，数据域为APP大小和校验和
            //////////////////////////////////////////////////////////////////////////////////
            if (SerialPort_AppCheckSum(fileSize, check_file16))
            {
                show_add("APP校验成功！");
            }
            else
            {
                show_add("APP校验失败！");
                return;
            }
            Delay(100);

            //////////////////////////////////////////////////////////////////////////////////
            //  7、APP跳转
            //////////////////////////////////////////////////////////////////////////////////
            if (SerialPort_Clear2Jump())
            {
                show_add("APP跳转成功！");
            }
            else
            {
                show_add("APP跳转失败！");
                return;
            }
            Delay(300);

            //////////////////////////////////////////////////////////////////////////////////
            //  8、按APP波特率确认升级结果
            /////////////////////////////////////////////////////////////////////////////////
            serialPort_Open(com_port.Text, (int)Convert.ToInt64(comboBox_BaudRate.Text));
            // The port has just been reopened at the application baud rate, since the device is
            // expected to be running the new application by now.
            if (SerialPort_Confirm())
            {
                show_add("确认升级成功！");
                show_add("PASS！");
            }
            else
            {
                show_add("确认升级失败！");
                return;
            }
            // Fills the bar, because the write and verify steps stop one chunk short of Maximum.
            progressBar1.Value = progressBar1.Maximum;
        }
        
        // CRC16算法实现
        private ushort Gps_CheckSum(byte[] pchMsg, ushort wDataLen)
        {
            // Table-driven CRC-16 starting at 0xFFFF. Each byte is folded in as two 4-bit steps,
            // low nibble first, through the 16-entry table. The frames below store the result high
            // byte first.
            ushort[] table = new ushort[]{
            0X0000, 0XCC01, 0XD801, 0X1400,
		    0XF001, 0X3C00, 0X2800, 0XE401,
		    0XA001, 0X6C00, 0X7800, 0XB401,
		    0X5000, 0X9C01, 0X8801, 0X4400};
            ushort crc16 = 0xFFFF;
            ushort i;

            for (i = 0; i < wDataLen; i++)
            {
                byte byMsg = pchMsg[i];

                crc16 = (ushort)(
                    table[(byMsg ^ crc16) & 0x000F] ^ (crc16 >> 4)
                ); //前4位计算
                crc16 = (ushort)(
                    table[((byMsg >> 4) ^ crc16) & 0x000F] ^ (crc16 >> 4)
                ); //后4位计算
            }
            return crc16;
        }

        // 处理跳转BOOT的校验，成功跳转则返回TRUE
        private bool SerialPort_Gps_JumpToBoot()
        {
            // Frames here are 0x55 0xAA, a command, a two-byte big-endian payload length, the
            // payload, a two-byte CRC and 0x77 0xEE, so a frame is the payload length + 9 bytes.
            // The CRC covers the command through the payload, which is the frame minus its first
            // two and last four bytes.
            for (int i = 0; i < 5; i++)
            {
                BYTE_CNT = 0;
                byte[] data = {  0x55, 0xAA, 0xA0, 0x00, 0x02, 0xA5, 0xA5, 0x00, 0x00, 0x77, 0xEE};

                int DataLen = data.Length;
                // For this 11-byte request the CRC covers 5 bytes: command 0xA0, length 00 02 and
                // the two payload bytes.
                byte[] bootCheck = new byte[DataLen - 6];
                for(int j=0; j<bootCheck.Length; j++)
                {
                    bootCheck[j] = data[j+2];
                }
                ushort check = Gps_CheckSum(bootCheck, (ushort)bootCheck.Length);
                data[DataLen - 4] = (byte)(check>>8);
                data[DataLen - 3] = (byte)(check);
                
                SerialPort_Write(0, data, data.Length);
                if (DEBUG_LEVEL1) show_add("BOOT跳转TX: " + ConvertToHexString(data, data.Length));
                // Waits up to 50 × 10 ms per attempt. There are five attempts, with 500 ms pauses
                // between them. A reply is complete once it holds its payload length, bytes 3..4
                // high byte first, plus the 9 bytes of frame around it.
                for (int i2 = 0; i2 < 50; i2++)
                {
                    Delay(10);
                    if ((BYTE_CNT > 4) && (BYTE_CNT >= ((BYTE_RCV[3] << 8) | BYTE_RCV[4]) + 9))
                    {
                        break;
                    }
                }

                if (DEBUG_LEVEL1) show_add("BOOT跳转RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
                // The reply must start with 0x55 0xAA and command 0xA1, end with 0x77 0xEE, and
                // carry a CRC that matches its own contents. A failure waits 500 ms and tries
                // again.
                if((BYTE_CNT < 4) || (BYTE_RCV[0] != 0x55) || (BYTE_RCV[1] != 0xAA) || 
                    (BYTE_RCV[2] != 0xA1) || (BYTE_RCV[BYTE_CNT - 2] != 0x77) || (BYTE_RCV[BYTE_CNT - 1] != 0xEE))
                {
                    if (DEBUG_LEVEL1) show_add("BOOT跳转帧错误！");
                }
                else
                {
                    bootCheck = new byte[BYTE_CNT - 6];
                    for (int j = 0; j < bootCheck.Length; j++)
                    {
                        bootCheck[j] = BYTE_RCV[j + 2];
                    }
                    
                    check = Gps_CheckSum(bootCheck, (ushort)bootCheck.Length);
                    ushort rcvcheck = (ushort)((BYTE_RCV[BYTE_CNT - 4]<<8) | (BYTE_RCV[BYTE_CNT - 3]));
                    if (check != rcvcheck)
                    {
                        if (DEBUG_LEVEL1) show_add("BOOT跳转RX检验失败！");
                    }
                    else
                    {
                        if (DEBUG_LEVEL1) show_add("BOOT跳转RX检验成功！");
                        return true;
                    }
                }
                Delay(500);
            }
            return false;
        }
        
        // 设置文件长度并擦除APP空间，成功执行CMD返回TRUE
        public bool SerialPort_Gps_FileSize(int AppSize)
        {
            // Sends command 0xA2 once, carrying the frame size, the frame count and the file size,
            // all high byte first, then waits up to 5 × 100 ms. Success needs a well-formed 0xA2
            // reply with a matching CRC; its payload is not examined.
            BYTE_CNT = 0;
            byte[] data = {  0x55, 0xAA, 0xA2, 0x00, 0x08, 0x01, 0x02, 0x02, 0x01, 0x02, 0x01, 0xA2, 0x03, 0x00, 0x00, 0x77, 0xEE };
            ushort FrameSize = 512;
            data[5] = (byte)(FrameSize >> 8);
            data[6] = (byte)(FrameSize);
            // The frame count rounds up. AppSize 1300 gives 1300 / 512 = 2 with 276 left over, so
            // 3 frames, sent as 00 03, and the size goes out as 00 00 05 14.
            ushort count = (ushort)(AppSize / FrameSize);
            if ((AppSize % FrameSize) != 0) count++;
            
            data[7] = (byte)(count >> 8);
            data[8] = (byte)(count);
            data[9] = (byte)(AppSize >> 24);
            data[10] = (byte)(AppSize >> 16);
            data[11] = (byte)(AppSize >> 8);
            data[12] = (byte)(AppSize >> 0);

            int DataLen = data.Length;
            byte[] check1 = new byte[DataLen - 6];
            for (int j = 0; j < check1.Length; j++)
            {
                check1[j] = data[j + 2];
            }

            ushort check = Gps_CheckSum(check1, (ushort)check1.Length);
            data[DataLen - 4] = (byte)(check >> 8);
            data[DataLen - 3] = (byte)(check);

            SerialPort_Write(0, data, DataLen);
            if (DEBUG_LEVEL1) show_add("擦除APP空间TX: " + ConvertToHexString(data, DataLen));

            for (int i = 0; i < 5; i++)
            {
                Delay(100);
                if ((BYTE_CNT > 4) && (BYTE_CNT >= ((BYTE_RCV[3] << 8) | BYTE_RCV[4]) + 9))
                {
                    break;
                }
            }
            if (DEBUG_LEVEL1) show_add("擦除APP空间RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
            if ((BYTE_CNT < 4) || (BYTE_RCV[0] != 0x55) || (BYTE_RCV[1] != 0xAA) ||
                    (BYTE_RCV[2] != 0xA2) || (BYTE_RCV[BYTE_CNT - 2] != 0x77) || (BYTE_RCV[BYTE_CNT - 1] != 0xEE))
            {
                if (DEBUG_LEVEL1) show_add("擦除APP空间失败！");
            }
            else
            {
                check1 = new byte[BYTE_CNT - 6];
                for (int j = 0; j < check1.Length; j++)
                {
                    check1[j] = BYTE_RCV[j + 2];
                }

                check = Gps_CheckSum(check1, (ushort)check1.Length);
                ushort rcvcheck = (ushort)((BYTE_RCV[BYTE_CNT - 4] << 8) | (BYTE_RCV[BYTE_CNT - 3]));
                if (check != rcvcheck)
                {
                    if (DEBUG_LEVEL1) show_add("擦除APP空间失败！");
                }
                else
                {
                    if (DEBUG_LEVEL1) show_add("擦除APP空间成功！");
                    return true;
                }
            }
            return false;
        }

        // 处理下载BIN文件的校验，成功下载则返回TRUE
        private bool SerialPort_Gps_WriteAppData(byte[] AppData, int AppSize)
        {
            // Sends the image as 512-byte frames numbered from 0. Each is 523 bytes on the wire,
            // with a payload length of 514 (frame number plus data). A frame succeeds when the
            // reply is well formed, its CRC matches and byte 3 is 0; any other result stops the
            // transfer.
            int WriteAddr = 0;
            ushort FrameSize = 512;
            ushort FrameCnt = (ushort)(AppSize / FrameSize);
            if((AppSize % FrameSize) != 0)  FrameCnt++;
            ushort FrameCount = 0;

            progressBar1.Maximum = AppSize;
            if (checkBox_allcheck.Checked)
            {
                progressBar1.Maximum = AppSize * 2;
            }

            do
            {
                BYTE_CNT = 0;
                byte[] data = new byte[FrameSize + 11];
                int index = 0;

                data[index++] = 0x55;           // 帧头
                data[index++] = 0xAA;
                data[index++] = 0xA3;
                ushort datalen = (ushort)(FrameSize + 2);
                data[index++] = (byte)(datalen >> 8);
                data[index++] = (byte)(datalen);
                data[index++] = (byte)(FrameCount >> 8);
                data[index++] = (byte)(FrameCount >> 0);
                // 写入512字节
                for (int i = 0; i < FrameSize; i++)
                {
                    // The last frame is zero-padded to 512 bytes: AppSize 1300 leaves 276 file
                    // bytes and 236 zeros in frame 2.
                    if (WriteAddr + i >= AppData.Length) 
                    {
                        data[index++] = 0;
                    }
                    else
                    {
                        data[index++] = AppData[WriteAddr + i];
                    }
                }
                // index is 519 here, so the CRC covers the 517 bytes from the command to the last
                // data byte.
                byte[] check1 = new byte[index - 2];
                for (int j = 0; j < check1.Length; j++)
                {
                    check1[j] = data[j + 2];
                }

                ushort check = Gps_CheckSum(check1, (ushort)check1.Length);
                data[index++] = (byte)(check >> 8);
                data[index++] = (byte)(check);
                data[index++] = 0x77;
                data[index++] = 0xEE;

                int count = 0;
                while (true)
                {
                    count++;
                    BYTE_CNT = 0;    // 重发前清空接收
                    SerialPort_Write(0, data, index);
                    if (DEBUG_LEVEL1)
                    {
                        show_add("循环写入TX: " + ConvertToHexString(data, index));
                    }
                    
                    // 等待应答
                    bool retry = false;
                    // A reply counts as arrived once it ends in 0x77 0xEE. Before the fifth send,
                    // a timeout after 401 polls of 10 ms triggers a resend; the fifth send waits
                    // the full 500 polls.
                    for (int i1 = 0; i1 < 500; i1++)
                    {
                        Delay(10);
                        if ((BYTE_CNT > 3) && (BYTE_RCV[BYTE_CNT - 2] == 0x77) && (BYTE_RCV[BYTE_CNT - 1] == 0xEE))
                        {
                            break;
                        }

                        else if (i1 == 400 && count < 5)
                        {
                            Show_RetryTimes();
                            retry = true;
                            break;
                        }
                    }
                    if (!retry) break;
                }
                if (DEBUG_LEVEL1)
                {
                    show_add("循环写入RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
                }
                if((BYTE_CNT < 4) || (BYTE_RCV[0] != 0x55) || (BYTE_RCV[1] != 0xAA) || 
                    (BYTE_RCV[2] != 0xA3) || (BYTE_RCV[BYTE_CNT - 2] != 0x77) || (BYTE_RCV[BYTE_CNT - 1] != 0xEE))
                {
                    if (DEBUG_LEVEL1) show_add("循环写入失败！WriteAddr=" + WriteAddr);
                    return false;
                }
                check1 = new byte[BYTE_CNT - 6];
                for (int j = 0; j < check1.Length; j++)
                {
                    check1[j] = BYTE_RCV[j + 2];
                }
                ushort rcvcheck = (ushort)((BYTE_RCV[BYTE_CNT - 4] << 8) | (BYTE_RCV[BYTE_CNT - 3]));
                check = Gps_CheckSum(check1, (ushort)check1.Length);
                if(rcvcheck != check)
                {
                    if (DEBUG_LEVEL1) show_add("循环写入CRC检验失败！WriteAddr=" + WriteAddr + " Index=" + FrameCount);
                    return false;
                }
                else
                {
                    // Byte 3 of the reply must be 0 for the frame to count as written.
                    if (BYTE_RCV[3] == 0)
                    {
                        if (DEBUG_LEVEL1) show_add("循环写入成功！WriteAddr=" + WriteAddr + " Index=" + FrameCount);
                    }
                    else
                    {
                        if (DEBUG_LEVEL1) show_add("循环写入应答错误！WriteAddr=" + WriteAddr + " Index=" + FrameCount + " CMD=" + BYTE_RCV[3]);
                        return false;
                    }
                }
                // As in the Modbus write step, progress shows the offset of the frame just
                // confirmed.
                progressBar1.Value = WriteAddr;
                WriteAddr += FrameSize;
                FrameCount++;
                Delay(10);
            } while (WriteAddr < AppSize);

            return true;
        }

        // 处理APP跳转的校验，成功跳转则返回TRUE
        private bool SerialPort_Gps_JumpToApp()
        {
            // Sends command 0xA4 with a three-byte payload up to five times. Each attempt waits up
            // to 100 × 10 ms, with a one-second pause after a failure. Success needs a well-formed
            // 0xA4 reply with a matching CRC.
            for (int i = 0; i < 5; i++)
            {
                BYTE_CNT = 0;
                byte[] data = { 0x55, 0xAA, 0xA4, 0x00, 0x03, 0x45, 0x46, 0x47, 0x00, 0x00, 0x77, 0xEE };

                int DataLen = data.Length;
                byte[] bootCheck = new byte[DataLen - 6];
                for (int j = 0; j < bootCheck.Length; j++)
                {
                    bootCheck[j] = data[j + 2];
                }

                ushort check = Gps_CheckSum(bootCheck, (ushort)bootCheck.Length);
                data[DataLen - 4] = (byte)(check >> 8);
                data[DataLen - 3] = (byte)(check);

                SerialPort_Write(0, data, data.Length);
                if (DEBUG_LEVEL1) show_add("APP跳转TX: " + ConvertToHexString(data, data.Length));
                for (int i2 = 0; i2 < 100; i2++)
                {
                    Delay(10);
                    if ((BYTE_CNT > 4) && (BYTE_CNT >= ((BYTE_RCV[3] << 8) | BYTE_RCV[4]) + 9))
                    {
                        break;
                    }
                }

                if (DEBUG_LEVEL1) show_add("APP跳转RX: " + ConvertToHexString(BYTE_RCV, BYTE_CNT));
                if ((BYTE_CNT < 4) || (BYTE_RCV[0] != 0x55) || (BYTE_RCV[1] != 0xAA) ||
                    (BYTE_RCV[2] != 0xA4) || (BYTE_RCV[BYTE_CNT - 2] != 0x77) || (BYTE_RCV[BYTE_CNT - 1] != 0xEE))
                {
                    if (DEBUG_LEVEL1) show_add("APP跳转帧错误！");
                }
                else
                {
                    bootCheck = new byte[BYTE_CNT - 6];
                    for (int j = 0; j < bootCheck.Length; j++)
                    {
                        bootCheck[j] = BYTE_RCV[j + 2];
                    }

                    check = Gps_CheckSum(bootCheck, (ushort)bootCheck.Length);
                    ushort rcvcheck = (ushort)((BYTE_RCV[BYTE_CNT - 4] << 8) | (BYTE_RCV[BYTE_CNT - 3]));
                    if (check != rcvcheck)
                    {
                        if (DEBUG_LEVEL1) show_add("APP跳转RX检验失败！");
                    }
                    else
                    {
                        if (DEBUG_LEVEL1) show_add("APP跳转RX检验成功！");
                        return true;
                    }
                }
                Delay(1000);
            }
            return false;
        }

        // GPS升级流程
        private void Gps_BootStart(int BaudRate)
        {
            // 打开文件
            FileStream fileStream = new FileInfo(textBox_file.Text).OpenRead();

            // Frame-protocol upgrade. Unlike BootStart, the first jump at the application baud
            // rate must succeed. There is no hardware check, full verification, checksum step or
            // final confirmation. The Modbus CRC of the file appears in the log line.
            int fileSize = Convert.ToInt32(fileStream.Length);			//获取长度，用来创建字节数组

            byte[] bytes = new byte[fileSize];							//创建Byte类型数组

            fileStream.Read(bytes, 0, fileSize);						//调用Read读取方法
            fileStream.Close();

            byte[] check_file = Modbus_CheckSum(bytes, fileSize);
            ushort check_file16 = (ushort)((check_file[1] << 8) | (check_file[0]));

            
            show_add("升级文件：" + Path.GetFileName(textBox_file.Text) + ", 长度：" + fileSize.ToString() + "Bytes, 校验：" + ConvertToHexString(check_file, 2));

            //////////////////////////////////////////////////////////////////////////////////
            //  1、按APP波特率发送跳转BOOT指令
            //////////////////////////////////////////////////////////////////////////////////
            serialPort_Open(com_port.Text, (int)Convert.ToInt64(comboBox_BaudRate.Text));    // 先按实际波特率通讯
            if (SerialPort_Gps_JumpToBoot())
            {
                show_add("Boot跳转成功！");
            }
            else
            {
                show_add("Boot跳转失败，查看是否在BOOT状态。");
                return;
            }

            //////////////////////////////////////////////////////////////////////////////////
            //  2、按BOOT波特率设置文件长度，擦除APP空间
            //////////////////////////////////////////////////////////////////////////////////
            Delay(500);
            serialPort_Open(com_port.Text, BaudRate);
            if (SerialPort_Gps_FileSize(fileSize))
            {
                show_add("Boot跳转成功！");
            }
            else
            {
                show_add("Boot跳转失败，查看是否在BOOT状态。");
                return;
            }
            Delay(100);

            //////////////////////////////////////////////////////////////////////////////////
            //  3、写入APP数据
            //////////////////////////////////////////////////////////////////////////////////

            show_add("正在进行APP数据更新...");
            if (SerialPort_Gps_WriteAppData(bytes, fileSize))
            {
                show_add("APP数据写入成功！");
            }
            else
            {
                show_add("APP数据写入失败！");
                return;
            }
            Delay(100);

            //////////////////////////////////////////////////////////////////////////////////
            //  4、APP跳转
            //////////////////////////////////////////////////////////////////////////////////
            if (SerialPort_Gps_JumpToApp())
            {
                show_add("APP跳转成功！");
            }
            else
            {
                show_add("APP跳转失败，查看是否在BOOT状态。");
                return;
            }

            // Fills the bar, because the write step stops one frame short of Maximum.
            progressBar1.Value = progressBar1.Maximum;
        }

        // IAP升级入口
        private void button_start_Click(object sender, EventArgs e)
        {
            // Entry point of a run. It locks the settings controls, saves the address, opens the
            // port at the application baud rate and runs the chosen protocol. The whole sequence
            // runs on the UI thread and stays responsive only through Delay.
            if(textBox_file.Text == "")
            {
                show_add("请先选择升级文件。。。。");
                return;
            }
            listBox1.Items.Clear();
            button_start.Enabled = false;
            textBox_file.Enabled = false;
            button2.Enabled = false;

            com_port.Enabled = false;
            comboBox_BaudRate.Enabled = false;
            comboBox_BaudRate_boot.Enabled = false;
            textBox_Addr.Enabled = false;
            checkBox_allcheck.Enabled = false;

            // Writes ADDR under [SETTING] in config.ini next to the executable.
            IniWriteValue("SETTING", "ADDR", textBox_Addr.Text, AppDomain.CurrentDomain.BaseDirectory + "\\config.ini");
            // Opening here catches a missing or busy port early; the protocol methods reopen the
            // port themselves when they change baud rate.
            if (!serialPort_Open(com_port.Text, (int)Convert.ToInt64(comboBox_BaudRate.Text)))
            {
                show_add("端口打开失败：" + com_port.Text);
                fun_reset();
                return;
            }

            try
            {
                show_add("连接成功, 端口" + serialPort1.PortName + ", 波特率" + serialPort1.BaudRate);

                // Resets the status-bar retry counter that Show_RetryTimes increments during this
                // run.
                toolStripStatusLabel_RetryTimes.Text = "0";

                // A non-hex address makes Convert throw here, and the catch below turns that into
                // a log line.
                SlaveAddr = (byte)Convert.ToInt64(textBox_Addr.Text, 16);

                if (comboBox_protocal.Text == ModbusProtocol)
                {
                    BootStart((int)Convert.ToInt64(comboBox_BaudRate_boot.Text));
                }
                else
                {
                    Gps_BootStart((int)Convert.ToInt64(comboBox_BaudRate_boot.Text));
                }
            }
            catch (Exception ex)
            {
                // 地址、硬件版本或文件路径无效时停止升级
                show_add("升级异常：" + ex.Message);
            }

            // Every early return or exception inside BootStart and Gps_BootStart ends here, so the
            // port is closed and the controls re-enabled whatever the outcome.
            fun_reset();
        }

        /// <summary>
        /// Closes the port and re-enables the controls that button_start_Click disabled. It runs
        /// after every run and from the stop button.
        /// </summary>
        private void fun_reset()
        {
            serialPort_Close();
            button_start.Enabled = true;
            textBox_file.Enabled = true;
            button2.Enabled = true;

            com_port.Enabled = true;
            comboBox_BaudRate.Enabled = true;
            comboBox_BaudRate_boot.Enabled = true;
            textBox_Addr.Enabled = true;
            checkBox_allcheck.Enabled = true;
        }
    }
}
