/*
 * Builds the main window entirely in code, placing every control except the progress bar through
 * controlAdd at an offset from labPortName, whose own location is the anchor. It then creates the
 * UartControl, which owns the serial port, and hands its send and line-read methods, plus the boot
 * panel's controls, to bootFromUart. The bin file is chosen with a dialog or set directly through
 * binFileSet, which passes the path to bootFromUart.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace A600_4G_01_debugger
{
    /// <summary>
    /// The main window, built in code: the serial panel, the bin file choice and the boot panel,
    /// placed with controlAdd relative to the first label.
    /// </summary>
    class Form1 : Form
    {
        controlAdd ctlAdd = new controlAdd();

        Label labPortName = new Label();
        internal ComboBox portNameBox = new ComboBox();
        Label labBaudRate = new Label();
        ComboBox baudRateBox = new ComboBox();
        internal Button btOpen = new Button();

        Button btBinFile = new Button();
        TextBox binFileBox = new TextBox();

        internal TextBox bootstateBox = new TextBox();
        internal Button btbootDtuState = new Button();
        internal Button btbootStateClear = new Button();
        internal Button btbootStart = new Button();
        internal Button btbootStop = new Button();
        internal Button btbootRunApp = new Button();
        internal ProgressBar bootstateBar = new ProgressBar();

        internal UartControl uart;
        bootFromUart boot;

        public Form1()
        {
            Text = "A600-4G(01) 串口升级";
            ClientSize = new Size(590, 470);

            // This location must be set before any ctlAdd.Add call below, because each one places
            // its control relative to labPortName's location at that moment.
            labPortName.Location = new Point(12, 16);
            // The labels are added with zero width and height, which controlAdd leaves unchanged,
            // so AutoSize lets them take the width of their text.
            labPortName.AutoSize = true;
            labBaudRate.AutoSize = true;
            // Placing the label relative to itself with a zero offset keeps it at (12, 16) while
            // still giving it its text and its parent.
            ctlAdd.Add(labPortName, labPortName, 0, 0, 0, 0, "串口号:", true, this);
            // The offsets (55, -3) put the combo box at (67, 13), three pixels above the label so
            // their text lines up.
            ctlAdd.Add(labPortName, portNameBox, 55, -3, 170, "", this, ComboBoxStyle.DropDown, FlatStyle.Standard);
            ctlAdd.Add(labPortName, labBaudRate, 240, 0, 0, 0, "波特率:", true, this);
            ctlAdd.Add(labPortName, baudRateBox, 295, -3, 90, "", this, ComboBoxStyle.DropDownList, FlatStyle.Standard);
            ctlAdd.Add(labPortName, btOpen, 400, -5, 90, 26, "", this);

            ctlAdd.Add(labPortName, btBinFile, 0, 30, 100, 26, "选择bin文件", this);
            ctlAdd.Add(labPortName, binFileBox, 110, 32, 450, 0, "", this);
            binFileBox.ReadOnly = true;

            ctlAdd.Add(labPortName, btbootDtuState, 0, 70, 90, 30, "设备状态", this);
            ctlAdd.Add(labPortName, btbootStateClear, 100, 70, 90, 30, "清除", this);
            ctlAdd.Add(labPortName, btbootStart, 200, 70, 90, 30, "开始升级", this);
            ctlAdd.Add(labPortName, btbootStop, 300, 70, 90, 30, "停止升级", this);
            ctlAdd.Add(labPortName, btbootRunApp, 400, 70, 90, 30, "运行App", this);

            // The progress bar is placed directly, and (12, 126) is the anchor plus (0, 110).
            bootstateBar.Parent = this;
            bootstateBar.Location = new Point(12, 126);
            bootstateBar.Size = new Size(560, 20);

            bootstateBox.Multiline = true;
            bootstateBox.ScrollBars = ScrollBars.Vertical;
            // The box lands at (12, 156) and its 300-pixel height ends at y 456, inside the
            // 470-pixel client area.
            ctlAdd.Add(labPortName, bootstateBox, 0, 140, 560, 300, this);

            // uart must exist before boot, because boot receives uart's methods and the uart
            // object itself.
            uart = new UartControl(portNameBox, baudRateBox, btOpen);
            boot = new bootFromUart(bootstateBox, btbootDtuState, btbootStateClear, btbootStart,
                                    btbootStop, btbootRunApp, bootstateBar,
                                    uart.uartTxBytes, uart.uartRxLine, uart);

            btBinFile.Click += new EventHandler(btBinFileClick_cb);
        }

        void btBinFileClick_cb(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "bin文件|*.bin|所有文件|*.*";
            if (dlg.ShowDialog() == DialogResult.OK) binFileSet(dlg.FileName);
        }

        /// <summary>
        /// Internal so that code besides the dialog handler, such as the tests, can set the file
        /// without opening a dialog.
        /// </summary>
        internal void binFileSet(string fileName)
        {
            boot.binFileName = fileName;
            binFileBox.Text = fileName;
        }
    }
}
