using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using U_TOOL;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Starts mainForm as Program does and reaches its parts, in a settings folder of the test run's own.
static class Host
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static readonly string Root;
    static mainForm last;   // a form a failed test left open, its port with it

    static Host()
    {
        string home = Path.Combine(Path.GetTempPath(), "u_tool_tests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "stubs", "device.sh")))
            Root = Path.GetDirectoryName(Root.TrimEnd('/'));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }

    public static ApplicationSettingsBase Settings =>
        (ApplicationSettingsBase)typeof(mainForm).Assembly.GetType("U_TOOL.Properties.Settings").GetProperty("Default").GetValue(null);

    // Saved settings are the defaults but for those given.
    public static mainForm Start(params (string name, object value)[] saved)
    {
        foreach (SettingsProperty property in Settings.Properties)
            Settings[property.Name] = System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString((string)property.DefaultValue);
        foreach (var setting in saved)
            Settings[setting.name] = setting.value;
        Settings.Save();
        Settings.Reload();
        last?.Dispose();
        var form = last = new mainForm();
        form.Show();
        Pump(300);
        return form;
    }

    public static void Pump(int ms)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    public static T Get<T>(this mainForm form, string field) => (T)typeof(mainForm).GetField(field, Any).GetValue(form);

    public static object Call(this object target, string method, params object[] args) =>
        target.GetType().GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);

    public static void Mouse(Control control, string on) =>
        typeof(Control).GetMethod(on, Any).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });

    public static string[] Log(this mainForm form)
    {
        Pump(250);
        return form.Get<ListBox>("listBox1").Items.Cast<object>().Select(x => x.ToString()).ToArray();
    }

    public static string TempFile(string name, int size)
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name);
        var data = new byte[size];
        new Random(size).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }
}

// The device stand-in (stubs/device.sh) on a pty linked to port, writing its image to Image.
sealed class Device : IDisposable
{
    public readonly string Port, Image;
    readonly Process process;

    public Device(string port, string options = "")
    {
        Port = port;
        Image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".img");
        File.Delete(port);
        process = Process.Start(new ProcessStartInfo("sh", $"{Host.Root}/stubs/device.sh {port} --image {Image} {options}") { UseShellExecute = false });
        for (int i = 0; i < 100 && !File.Exists(port); i++)
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        File.Delete(Port);
    }
}
