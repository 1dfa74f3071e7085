using System.IO;
using System.Linq;
using System.Windows.Forms;
using U_TOOL;
using Xunit;

public class UpgradeTests
{
    static mainForm Prepare(Device device, string protocol, string file, bool debug = false)
    {
        var form = Host.Start(("DebugEnabled", debug));
        form.Get<ComboBox>("com_port").Text = device.Port;
        form.Get<ComboBox>("comboBox_protocal").Text = protocol;
        form.Get<TextBox>("textBox_file").Text = file;
        return form;
    }

    [Fact]
    public void Modbus_WithFullCheckAndDebug_EndsWithPass()
    {
        string file = Host.TempFile("app.bin", 300);
        using (var device = new Device("/dev/ttyUSB94"))
        {
            var form = Prepare(device, "MODBUS", file, debug: true);
            form.Get<CheckBox>("checkBox_allcheck").Checked = true;
            form.Get<Button>("button_start").PerformClick();

            var log = form.Log();
            Assert.Contains(log, l => l.Contains("BOOT跳转TX: 0F 15 20 0A"));
            Assert.Contains(log, l => l.Contains("循环检验RX: 0F 15 E4"));
            Assert.EndsWith("PASS！", log.Last());
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(device.Image));
            var bar = form.Get<ProgressBar>("progressBar1");
            Assert.Equal(600, bar.Maximum);
            Assert.Equal(bar.Maximum, bar.Value);
            form.Close();
        }
    }

    [Fact]
    public void Gps_WritesImageLongerThanOneBlock_RepliesArrivingInTwoParts()
    {
        string file = Host.TempFile("app.bin", 1300);
        using (var device = new Device("/dev/ttyUSB95", "--split 200"))
        {
            var form = Prepare(device, "GPS", file);
            form.Get<Button>("button_start").PerformClick();
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(device.Image));
            form.Close();
        }
    }

    [Fact]
    public void OtherMarkingCode_StopsBeforeErasing()
    {
        using (var device = new Device("/dev/ttyUSB96", "--markcode 8802"))
        {
            var form = Prepare(device, "MODBUS", Host.TempFile("app.bin", 300));
            form.Get<Button>("button_start").PerformClick();

            var log = form.Log();
            Assert.Contains(log, l => l.Contains("硬件错误，停止升级！方案代码 = 8802"));
            Assert.DoesNotContain(log, l => l.Contains("擦除"));
            Assert.False(File.Exists(device.Image));
            form.Close();
        }
    }

    [Fact]
    public void EmptyVersion_ReportsAndEnablesControls()
    {
        using (var device = new Device("/dev/ttyUSB86"))
        {
            var form = Prepare(device, "MODBUS", Host.TempFile("app.bin", 300));
            form.Get<TextBox>("textBox_version").Text = "";
            form.Get<Button>("button_start").PerformClick();

            Assert.Contains("升级异常：", form.Log().Last());
            Assert.False(form.Get<System.IO.Ports.SerialPort>("serialPort1").IsOpen);
            Assert.True(form.Get<Button>("button_start").Enabled);
            Assert.True(form.Get<ComboBox>("com_port").Enabled);
            form.Close();
        }
    }

    [Fact]
    public void NoFileChosen_AsksForFileAndOpensNoPort()
    {
        var form = Host.Start();
        form.Get<Button>("button_start").PerformClick();
        Assert.EndsWith("请先选择升级文件。。。。", form.Log().Single());
        Assert.False(form.Get<System.IO.Ports.SerialPort>("serialPort1").IsOpen);
        Assert.True(form.Get<Button>("button_start").Enabled);
        form.Close();
    }

    [Fact]
    public void PortThatCannotOpen_ReportsAndEnablesControls_ConfigHoldsAddress()
    {
        string ini = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "config.ini");
        File.Delete(ini);
        System.Diagnostics.Process.Start("ln", "-sf /dev/null /dev/ttyUSB97").WaitForExit();
        try
        {
            var form = Host.Start();
            form.Get<ComboBox>("com_port").Text = "/dev/ttyUSB97";
            form.Get<TextBox>("textBox_Addr").Text = "1A";
            form.Get<TextBox>("textBox_file").Text = Host.TempFile("app.bin", 16);
            form.Get<Button>("button_start").PerformClick();

            Assert.Contains(form.Log(), l => l.Contains("端口打开失败：/dev/ttyUSB97"));
            Assert.True(form.Get<Button>("button_start").Enabled);
            Assert.True(form.Get<ComboBox>("com_port").Enabled);
            Assert.Equal(new[] { "[SETTING]", "ADDR=1A" }, File.ReadAllLines(ini));
            form.Close();
        }
        finally
        {
            File.Delete("/dev/ttyUSB97");
        }
    }

    [Fact]
    public void StopWhileWriting_ClosesPortAndEnds()
    {
        using (var device = new Device("/dev/ttyUSB98"))
        {
            var form = Prepare(device, "MODBUS", Host.TempFile("app.bin", 3000));
            var timer = new Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                if (form.Get<ProgressBar>("progressBar1").Value == 0) return;
                timer.Stop();
                form.Get<Button>("button_reset").PerformClick();
            };
            timer.Start();
            form.Get<Button>("button_start").PerformClick();

            var log = form.Log();
            Assert.Contains(log, l => l.EndsWith("操作成功！"));
            Assert.EndsWith("APP数据写入失败！", log.Last());
            Assert.False(form.Get<System.IO.Ports.SerialPort>("serialPort1").IsOpen);
            Assert.True(form.Get<Button>("button_start").Enabled);
            Assert.False(File.Exists(device.Image));
            form.Close();
        }
    }
}
