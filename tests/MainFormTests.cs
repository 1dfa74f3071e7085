using System.IO;
using System.Linq;
using System.Windows.Forms;
using U_TOOL;
using Xunit;

public class MainFormTests
{
    [Fact]
    public void Start_FillsPortsAndBaudListsAndRestoresSettings()
    {
        using (var device = new Device("/dev/ttyUSB91"))
        {
            var form = Host.Start(("com", device.Port), ("IapProtocal", "GPS"), ("baud", 2), ("addr", "1A"), ("MarkCode", "8802"));
            Assert.True(form.Visible);
            Assert.Equal("TextProgressBar", form.Get<ProgressBar>("progressBar1").GetType().Name);
            Assert.Contains(device.Port, form.Get<ComboBox>("com_port").Items.Cast<string>());
            Assert.Equal(device.Port, form.Get<ComboBox>("com_port").Text);
            foreach (var baud in new[] { "comboBox_BaudRate", "comboBox_BaudRate_boot" })
            {
                Assert.Equal(new[] { "115200", "19200", "9600" }, form.Get<ComboBox>(baud).Items.Cast<string>());
                Assert.Equal("9600", form.Get<ComboBox>(baud).Text);
            }
            Assert.Equal("GPS", form.Get<ComboBox>("comboBox_protocal").Text);
            Assert.Equal("1A", form.Get<TextBox>("textBox_Addr").Text);
            Assert.Equal("8802", form.Get<ComboBox>("comboBox_markingcode").Text);
            form.Close();
        }
    }

    [Fact]
    public void Closing_SavesSettings()
    {
        using (var device = new Device("/dev/ttyUSB92"))
        {
            var form = Host.Start();
            form.Get<ComboBox>("com_port").Text = device.Port;
            form.Get<TextBox>("textBox_Addr").Text = "2B";
            form.Get<ComboBox>("comboBox_BaudRate").SelectedIndex = 1;
            form.Get<ComboBox>("comboBox_markingcode").Text = "8802";
            form.Get<ComboBox>("comboBox_protocal").Text = "GPS";
            form.Get<CheckBox>("cb_isdebug").Checked = true;
            form.Close();

            var settings = Host.Settings;
            settings.Reload();
            Assert.Equal(device.Port, settings["com"]);
            Assert.Equal("2B", settings["addr"]);
            Assert.Equal(1, settings["baud"]);
            Assert.Equal("8802", settings["MarkCode"]);
            Assert.Equal("GPS", settings["IapProtocal"]);
            Assert.Equal(true, settings["DebugEnabled"]);
        }
    }

    [Fact]
    public void ClearButton_EmptiesLog()
    {
        var form = Host.Start();
        form.Get<Button>("button_start").PerformClick();
        Assert.NotEmpty(form.Log());
        form.Get<Button>("button3").PerformClick();
        Assert.Empty(form.Log());
        form.Close();
    }

    [Fact]
    public void ClickOnLogLine_CopiesItAndStopsAutoScroll_DoubleClickStartsIt()
    {
        var form = Host.Start();
        var list = form.Get<ListBox>("listBox1");
        form.Call("show_add", "第一行");
        form.Call("show_add", "第二行");
        form.Log();
        list.SelectedIndex = 0;
        Host.Mouse(list, "OnMouseClick");
        Assert.Equal(list.Items[0].ToString(), Clipboard.GetText());

        form.Call("show_add", "第三行");
        form.Log();
        Assert.Equal(0, list.SelectedIndex);

        Host.Mouse(list, "OnMouseDoubleClick");
        form.Call("show_add", "第四行");
        Assert.EndsWith("第四行", form.Log().Last());
        Assert.Equal(list.Items.Count - 1, list.SelectedIndex);
        form.Close();
    }

    [Fact]
    public void ChooseFile_FillsFileBoxAndSavesFolder()
    {
        string file = Host.TempFile("app.bin", 16);
        var form = Host.Start();
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is mainForm));
            if (dialog == null) return;
            timer.Stop();
            dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
        form.Get<Button>("button2").PerformClick();

        Assert.Equal(file, form.Get<TextBox>("textBox_file").Text);
        Assert.Equal(Path.GetDirectoryName(file), Host.Settings["path"]);
        Assert.Contains(form.Log(), l => l.Contains("选择文件：\"" + file + "\""));
        form.Close();
    }

    [Fact]
    public void PressingPortList_RefreshesIt()
    {
        var form = Host.Start();
        using (var device = new Device("/dev/ttyUSB93"))
        {
            var ports = form.Get<ComboBox>("com_port");
            Assert.DoesNotContain(device.Port, ports.Items.Cast<string>());
            Host.Mouse(ports, "OnMouseDown");
            Assert.Contains(device.Port, ports.Items.Cast<string>());
        }
        form.Close();
    }

    [Fact]
    public void DevicePlugged_KeepsSelectedPort()
    {
        using (var first = new Device("/dev/ttyUSB88"))
        using (var second = new Device("/dev/ttyUSB89"))
        {
            var form = Host.Start();
            var ports = form.Get<ComboBox>("com_port");
            ports.SelectedIndex = ports.Items.Count - 1;
            string chosen = ports.Text;
            using (var plugged = new Device("/dev/ttyUSB87"))
            {
                form.Call("WndProc", Message.Create(form.Handle, 0x0219, (System.IntPtr)0x8000, System.IntPtr.Zero));
                Assert.Contains(plugged.Port, ports.Items.Cast<string>());
                Assert.Equal(chosen, ports.Text);
            }
            form.Close();
        }
    }

    [Fact]
    public void SerialDataOnWorkerThread_IsLoggedWithoutTouchingTheList()
    {
        using (var device = new Device("/dev/ttyUSB90"))
        {
            var form = Host.Start(("DebugEnabled", true));
            form.Call("serialPort_Open", device.Port, 115200);
            var port = form.Get<System.IO.Ports.SerialPort>("serialPort1");
            form.Call("send_hexstring", "0F 15 20 0A 42 4F 4F 54 CB 8B");
            for (int i = 0; i < 100 && port.BytesToRead < 10; i++)
                System.Threading.Thread.Sleep(10);
            // SerialPort raises DataReceived on a worker thread; the check makes list access from there throw.
            Control.CheckForIllegalCrossThreadCalls = true;
            var received = System.Threading.Tasks.Task.Run(() => form.Call("serialPort1_DataReceived", null, null));
            Assert.True(received.Wait(5000));
            Control.CheckForIllegalCrossThreadCalls = false;
            Assert.Contains(form.Log(), l => l.Contains("SerialPort_Read: 0F 15 E0"));
            form.Close();
        }
    }

    [Fact]
    public void Checksums_MatchCrc16Modbus()
    {
        var form = new mainForm();
        var text = System.Text.Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(new byte[] { 0x37, 0x4B }, form.Call("Modbus_CheckSum", text, text.Length));
        Assert.Equal((ushort)0x4B37, form.Call("Gps_CheckSum", text, (ushort)text.Length));
    }

    [Fact]
    public void PortNames_ReorderAndExtract()
    {
        var form = new mainForm();
        Assert.Equal("COM3 (USB-SERIAL CH340)", form.Call("ReorderPortName", "USB-SERIAL CH340 (COM3)"));
        Assert.Equal("COM3", form.Call("ReorderPortName", "COM3"));
        Assert.Equal("COM3", form.Call("ExtractPortName", "COM3 (USB-SERIAL CH340)"));
        Assert.Equal("/dev/ttyUSB0", form.Call("ExtractPortName", "/dev/ttyUSB0"));
        Assert.Equal("", form.Call("ExtractPortName", ""));
    }
}
