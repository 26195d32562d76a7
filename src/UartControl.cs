using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;

namespace A600_4G_01_debugger
{
    /// <summary>
    /// The serial panel: a port name box, a baud rate box and a button that opens and closes
    /// the port, and the send and line read functions that the boot panel is handed.
    /// </summary>
    class UartControl
    {
        public SerialPort port = new SerialPort();

        ComboBox portNameBox = null;
        ComboBox baudRateBox = null;
        Button btOpen = null;


        public UartControl(ComboBox _portNameBox, ComboBox _baudRateBox, Button _btOpen)
        {
            portNameBox = _portNameBox;
            baudRateBox = _baudRateBox;
            btOpen = _btOpen;

            portNameBox.Items.AddRange(SerialPort.GetPortNames());
            baudRateBox.Items.AddRange(new object[] { "115200", "57600", "38400", "19200", "9600" });
            baudRateBox.SelectedIndex = 0;
            btOpen.Text = "打开串口";

            // Mono raises no DataReceived, so uartRxLine polls; a short timeout lets it check
            // its own deadline and lets an aborted thread stop soon.
            port.ReadTimeout = 20;

            btOpen.Click += new EventHandler(btOpenClick_cb);
        }

        void btOpenClick_cb(object sender, EventArgs e)
        {
            if (port.IsOpen)
            {
                port.Close();
                btOpen.Text = "打开串口";
                return;
            }
            try
            {
                port.PortName = portNameBox.Text;
                port.BaudRate = int.Parse(baudRateBox.Text);
                port.Open();
                btOpen.Text = "关闭串口";
            }
            catch (Exception ex)
            {
                MessageBox.Show("串口打开失败：" + portNameBox.Text + "\r\n" + ex.Message);
            }
        }

        public void uartTxBytes(byte[] tx, int cnt)
        {
            port.Write(tx, 0, cnt);
        }

        /// <summary>
        /// Reads until the bytes received end with one of endflg, and returns them with it. What
        /// follows stays in the port for the next read. Returns null when outtime ms pass first.
        /// </summary>
        public byte[] uartRxLine(string[] endflg, int outtime)
        {
            List<byte> rx = new List<byte>();
            DateTime end = DateTime.Now.AddMilliseconds(outtime);

            while (DateTime.Now < end)
            {
                try
                {
                    rx.Add((byte)port.ReadByte());
                }
                catch (TimeoutException)
                {
                    continue;
                }

                foreach (string flg in endflg)
                {
                    byte[] bt = System.Text.Encoding.Default.GetBytes(flg);
                    int i = bt.Length;
                    while (i > 0 && rx.Count >= bt.Length && rx[rx.Count - bt.Length + i - 1] == bt[i - 1]) i--;
                    if (i == 0) return rx.ToArray();
                }
            }
            return null;
        }


        /// <summary>
        /// Updates controls from worker threads through Invoke.
        /// </summary>
        public class ControlUpdate
        {
            public void AppendText(TextBox box, string str)
            {
                box.Invoke(new MethodInvoker(() => box.AppendText(str)));
            }

            public void AppendText(TextBox box, byte[] bytes)
            {
                AppendText(box, System.Text.Encoding.Default.GetString(bytes));
            }

            public void ProgressUpdate(ProgressBar bar, int value)
            {
                bar.Invoke(new MethodInvoker(() => bar.Value = value));
            }
        }
    }
}
