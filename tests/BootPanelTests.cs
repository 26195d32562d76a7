/*
 * Runs Form1 against a socat pty pair, optionally with BootDevice on the far end, and checks what
 * the form writes to its state box after button clicks. Bench owns the temporary directory, the
 * processes and the form. Until pumps window messages so that work marshalled to the UI thread can
 * finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace A600_4G_01_debugger
{
    /// <summary>
    /// Form1 on one end of a socat pty pair, and, unless asked not to, the BootDevice stand-in on
    /// the other. Needs a display and LD_PRELOAD set to stubs/ptyserial.so (see the README).
    /// </summary>
    class Bench : IDisposable
    {
        internal Form1 form = new Form1();
        internal string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Process socat;
        Process device;

        internal Bench(bool withDevice = true, int pause = 0)
        {
            Directory.CreateDirectory(dir);
            // socat joins two ptys and links them into dir, so that bytes written to one link come
            // out of the other.
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + dir + "/device pty,raw,echo=0,link=" + dir + "/port");
            // The links only appear after socat has started, and nothing below can open them
            // before that.
            Until(() => File.Exists(dir + "/device") && File.Exists(dir + "/port"), 5000);
            if (withDevice)
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootDevice.exe");
                device = Process.Start(new ProcessStartInfo("mono", exe + " " + dir + "/device " + pause + " " + dir + "/image.bin")
                { UseShellExecute = false, RedirectStandardOutput = true });
                // BootDevice prints one line after opening its port. Reading that line makes sure
                // the device is listening before the form sends anything.
                device.StandardOutput.ReadLine();
            }
            form.Show();
            form.portNameBox.Text = dir + "/port";
            form.btOpen.PerformClick();
            // This fails the test at once if the form's open handler could not open the pty.
            Assert.True(form.uart.port.IsOpen);
        }

        /// <summary>Pumps the window's messages until cond holds; fails after ms.</summary>
        internal void Until(Func<bool> cond, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                // When the wait times out, the failure message includes the state box, which is
                // usually the clue to what the device answered.
                Assert.True(DateTime.Now < end, "timed out; the state box holds: " + form.bootstateBox.Text);
                // The test thread is the UI thread, so ControlUpdate's Invoke calls from worker
                // threads only complete while messages are pumped here.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal void Click(Button bt, string expected, int ms = 5000)
        {
            bt.PerformClick();
            Until(() => form.bootstateBox.Text.Contains(expected), ms);
        }

        internal byte[] Choose(int size)
        {
            byte[] image = new byte[size];
            // Seeding with the size gives the same image bytes for the same size on every run.
            new Random(size).NextBytes(image);
            File.WriteAllBytes(dir + "/app.bin", image);
            form.binFileSet(dir + "/app.bin");
            return image;
        }

        public void Dispose()
        {
            // Closing through the button lets the form's own handler close the port.
            if (form.uart.port.IsOpen) form.btOpen.PerformClick();
            form.Dispose();
            if (device != null) device.Kill();
            socat.Kill();
            Directory.Delete(dir, true);
        }
    }

    public class BootPanelTests
    {
        [Fact]
        public void StartUpdateSendsTheWholeImage()
        {
            using (Bench bench = new Bench())
            {
                // An empty file is refused before anything is sent; the timer answers its message.
                bench.Choose(0);
                // The message box blocks PerformClick in a modal loop. The timer still ticks
                // inside that loop and closes every open form except the main one.
                System.Windows.Forms.Timer ok = new System.Windows.Forms.Timer { Interval = 300 };
                ok.Tick += (s, e) =>
                {
                    for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
                        if (Application.OpenForms[i] != bench.form) Application.OpenForms[i].Close();
                };
                ok.Start();
                bench.form.btbootStart.PerformClick();
                ok.Dispose();
                Assert.Equal("", bench.form.bootstateBox.Text);

                // The image is 5130 bytes, and BootDevice asks for at most 2048 bytes at a time.
                // It requests 0 to 2048, 2048 to 4096 and then the last 1034 bytes, so the
                // 4096/5130 progress line must appear.
                byte[] image = bench.Choose(1026 * 5);
                bench.Click(bench.form.btbootStart, "升级成功！\r\n", 10000);
                bench.Until(() => bench.form.bootstateBar.Value == 100, 2000);
                Assert.Contains("升级进度： 4096/5130", bench.form.bootstateBox.Text);
                // BootDevice writes image.bin only after every chunk has passed its checks, so an
                // equal file shows the whole image arrived in order.
                Assert.Equal(image, File.ReadAllBytes(bench.dir + "/image.bin"));
            }
        }

        [Fact]
        public void DeviceStateShowsTheBootLoader()
        {
            using (Bench bench = new Bench())
            {
                bench.Click(bench.form.btbootDtuState, "等待本地升级中.");
            }
        }

        [Fact]
        public void ClearEmptiesTheBox()
        {
            using (Bench bench = new Bench())
            {
                // Waiting for any line ending makes sure the box is not empty before Clear is
                // pressed.
                bench.Click(bench.form.btbootDtuState, "\r\n");
                bench.form.btbootStateClear.PerformClick();
                Assert.Equal("", bench.form.bootstateBox.Text);
            }
        }

        [Fact]
        public void StopDuringASlowUpdate()
        {
            // With a 500 ms pause after each chunk, the 10260-byte image needs six requests, so
            // the stop arrives during a pause, and BootDevice answers it there.
            using (Bench bench = new Bench(true, 500))
            {
                bench.Choose(1026 * 10);
                bench.Click(bench.form.btbootStart, "升级进度");
                bench.Click(bench.form.btbootStop, "停止升级成功.");
                Assert.DoesNotContain("升级成功！", bench.form.bootstateBox.Text);
            }
        }

        [Fact]
        public void RunAppOnlyAfterAnUpdate()
        {
            using (Bench bench = new Bench())
            {
                // BootDevice refuses RunApp until an update has completed in this session.
                bench.Click(bench.form.btbootRunApp, "App状态错误！");
                bench.Choose(1026);
                bench.Click(bench.form.btbootStart, "升级成功！");
                bench.Click(bench.form.btbootRunApp, "运行App！");
            }
        }

        [Fact]
        public void SilentDeviceTimesOut()
        {
            using (Bench bench = new Bench(false))
            {
                bench.Click(bench.form.btbootDtuState, "设备响应超时，请重试！");
            }
        }

        [Fact]
        public void LineReadEndsAtItsEndStringAndTimesOut()
        {
            using (Bench bench = new Bench(false))
            {
                // Writing straight to the device end puts both lines in the port before the first
                // read starts.
                using (FileStream far = new FileStream(bench.dir + "/device", FileMode.Open, FileAccess.Write))
                {
                    byte[] bt = Encoding.ASCII.GetBytes("ab\r\ncd\r\n");
                    far.Write(bt, 0, bt.Length);
                }
                string[] end = { "\r\n" };
                // uartRxLine returns at the first end string and leaves the rest in the port, so
                // the second call gets the second line.
                Assert.Equal("ab\r\n", Encoding.ASCII.GetString(bench.form.uart.uartRxLine(end, 1000)));
                Assert.Equal("cd\r\n", Encoding.ASCII.GetString(bench.form.uart.uartRxLine(end, 1000)));
                // Nothing is left to read, so the call returns null after its 100 ms deadline.
                Assert.Null(bench.form.uart.uartRxLine(end, 100));
            }
        }
    }
}
