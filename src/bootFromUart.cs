/*
 * Drives a firmware update over a serial link from a WinForms panel: button handlers start worker
 * threads that send text commands through the supplied transmit delegate and read
 * "\r\n"-terminated replies through the receive delegate. An update first loads the bin file into
 * codeData. device_search then sends an encrypted search packet carrying a fresh random session
 * key and the file size. Only if the device answers with a valid packet does device_sendCode serve
 * the device's chunk requests from codeData, encrypting each reply with that key. totalSize and
 * key are set by device_search and read by device_sendCode, so the search must come first.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Text;

using System.Runtime;

namespace A600_4G_01_debugger
{
    class bootFromUart
    {
        /// <summary>
        /// Sends the first cnt bytes of tx over the link.
        /// </summary>
        public delegate void bootTxBytes_t(byte[] tx,int cnt);
        /// <summary>
        /// Reads one reply ending in one of endflg within outtime; every caller here passes "\r\n"
        /// and treats a null result as a timeout.
        /// </summary>
        public delegate byte[] bootRxLine_t(string[] endflg,int outtime);

        bootTxBytes_t bootTxBytes;
        bootRxLine_t uartRxLine;

        UartControl uart = null;


        TextBox bootstateBox = null;
        Button btbootDtuState = null;
		Button btbootStateClear = null;
        Button btbootStart = null;
        Button btbootStop = null;
        Button btbootRunApp = null;
        ProgressBar bootstateBar = null;



        public delegate void EventCb_t();
        
        public EventCb_t btbootStart_cbs = null;
        public EventCb_t btbootStart_cbe = null;

        public EventCb_t bootStateClear_cb = null;




        App_string stringHandle = new App_string();
        int totalSize = 0;
        /// <summary>
        /// Reused for each search packet; 42 of its 50 bytes are filled: 2 start bytes, command,
        /// key, 32-byte name, 4-byte size and 2-byte CRC.
        /// </summary>
        byte[] searchPacket = new byte[50];
        FileStream stream;
        /// <summary>
        /// Every packet starts with this byte followed by its bitwise complement, 0xE5.
        /// </summary>
        byte START_BYTE0 = 0x1a;
        /// <summary>
        /// Fixed key used only for the search packet; code packets use key instead.
        /// </summary>
        byte START_PAK_KEY = 0x3f;
        /// <summary>
        /// Session key drawn at random in device_search and used to encrypt every code packet of
        /// that update.
        /// </summary>
        byte key = 0;
		/// <summary>
		/// Sent zero-padded to 32 bytes in the search packet and echoed in the status text.
		/// </summary>
		string codeName = "A600-4G(01) v1.0";
        byte[] codeData = null;
        /// <summary>
        /// Largest chunk a device request may ask for; larger or zero-length requests are refused.
        /// </summary>
        int MCU_FLASH_SECTOR_SIZE = 2048;
        Thread bootthread;
        /// <summary>
        /// All status output from the worker threads goes through this helper.
        /// </summary>
        UartControl.ControlUpdate update = new UartControl.ControlUpdate();

        public string binFileName = "";


        /// <summary>
        /// Keeps the controls and link delegates and hooks each button's Click to its handler;
        /// nothing is sent until a button is pressed.
        /// </summary>
        public bootFromUart(TextBox _bootstateBox,
                            Button _btbootDtuState,	
                            Button _btbootStateClear,
                            Button _btbootStart,
                            Button _btbootStop,
                            Button _btbootRunApp,
                            ProgressBar _bootstateBar,
                            bootTxBytes_t txbts,
                            bootRxLine_t rxline,
                            UartControl _uart)
        {

            bootstateBox = _bootstateBox;
            btbootDtuState = _btbootDtuState;
			btbootStateClear = _btbootStateClear;
            btbootStart = _btbootStart;
            btbootStop = _btbootStop;
            btbootRunApp = _btbootRunApp;
            bootstateBar = _bootstateBar;
            bootTxBytes = txbts;
            uartRxLine = rxline;
            uart = _uart;

            btbootDtuState.Click += new EventHandler(btbootDtuStateClick_cb);
            btbootStateClear.Click += new EventHandler(btbootStateClearClick_cb);
            btbootStart.Click += new EventHandler(btbootStartClick_cb);
            btbootStop.Click += new EventHandler(btbootStopClick_cb);
            btbootRunApp.Click += new EventHandler(btbootRunAppClick_cb);
        }


        /// <summary>
        /// Blocks the calling thread until the box is dismissed.
        /// </summary>
        void messagebox_show(string msg)
        {
            if (MessageBox.Show(msg) == System.Windows.Forms.DialogResult.OK)
            {
                Thread.Sleep(1);
            }

        }

        /// <summary>
        /// Sends a command as raw bytes with no terminator added; device replies, by contrast, are
        /// compared as whole lines including "\r\n".
        /// </summary>
        void bootTxString(string str)
        {
            byte[] btstr = System.Text.Encoding.Default.GetBytes(str);
            bootTxBytes(btstr, btstr.Length);
        }


        /// <summary>
        /// Rotates the whole buffer right by r bits as one bit stream, first byte most significant,
        /// with the low bits of the last byte wrapping into the top of the first. Example: {0x01,
        /// 0x80} with r = 1 gives {0x00, 0xC0}. Works in place and returns the same array; an r of
        /// 0 or a multiple of 8 leaves data unchanged.
        /// </summary>
        byte[] turnr_bits(byte r, byte[] data, ushort len)
        {
            if (len == 0) return data;
            r %= 8;
            if (r == 0) return data;

            // Holds the previous original byte; it starts as the last byte so that byte's low bits
            // wrap round into data[0].
            byte temp0 = data[len - 1];
            byte temp1;
            for (int i = 0; i < len; i++)
            {
                temp1 = data[i];
                data[i] = (byte)(temp0 << (8 - r));
                data[i] |= (byte)(temp1 >> r);
                temp0 = temp1;
            }
            return data;
        }

        /// <summary>
        /// Inverse of turnr_bits: rotates the buffer left by l bits, the top bits of data[0]
        /// wrapping into the last byte, so a left turn of 1 on {0x00, 0xC0} restores {0x01, 0x80}.
        /// </summary>
        byte[] turnl_bits(byte l, byte[] data, ushort len)
        {
            if (len == 0) return data;
            l %= 8;
            if (l == 0) return data;

            // Original first byte, saved because data[0] is overwritten before the last byte needs
            // its bits.
            byte temp0 = data[0];
            byte temp1, temp2;

            for (int i = 0; i < len; i++)
            {
                temp1 = data[i];

                if (i == len - 1)
                {
                    temp2 = temp0;
                }
                else
                {
                    // data[i + 1] is still unmodified here because bytes are rewritten in
                    // increasing order.
                    temp2 = data[i + 1];
                }
                data[i] = (byte)(temp1 << l);
                data[i] |= (byte)(temp2 >> (8 - l));
            }
            return data;
        }

        /// <summary>
        /// Scrambles data in place: each byte is XORed with 0x55, the whole buffer is turned right
        /// by the key's top octal digit and then by key % 8 bits, and each byte is XORed with 0x24.
        /// With the search key 0x3f the buffer turns right by 7 + 7 = 14 bits in total. Only the
        /// first len bytes are touched.
        /// </summary>
        byte[] boot_encrypt(byte key, byte[] data, ushort len)
        {
            int i;
            byte kbot = key;
            byte l;

            l = (byte)(key % 8);

            for (i = 0; i < len; i++) data[i] ^= 0x55;
            // Divides by 8 at least once, until the result is 7 or less, which leaves the top octal
            // digit of a key of 8 or more. Example: key 0x3f (63) becomes 7 and l becomes 7. Any key
            // below 8 gives 0, so only the key % 8 rotation has an effect.
            do
            {
                kbot /= 8;
            }
            while (kbot > 7);

            turnr_bits(kbot, data, len);
            turnr_bits(l, data, len);
            
            for (i = 0; i < len; i++) data[i] ^= 0x24;
            return data;
        }

        /// <summary>
        /// Builds, encrypts and sends the search packet, then reads one reply. Returns 1 only when
        /// the reply is 52 bytes, starts with the two start bytes, passes its CRC and carries
        /// command 2; the device is then told "OK". Every other reply, or a timeout, returns -1,
        /// with "NO" sent for any reply that does arrive.
        /// </summary>
        int device_search()
        {
            ushort cnt = 0;
            Random rand = new Random();
            searchPacket[cnt++] = START_BYTE0;
            searchPacket[cnt++] = (byte)~START_BYTE0;
            searchPacket[cnt++] = 1;//命令字

            byte[] btrand = new byte[1];
            rand.NextBytes(btrand);
            // A new random session key per update, kept in key for device_sendCode.
            searchPacket[cnt++] = key = btrand[0];

            byte[] btcodename = System.Text.Encoding.Default.GetBytes(codeName);
            // Clears 32 bytes at offset 4 before copying the name, so a shorter name is padded
            // with zeros.
            stringHandle.bytesSet(searchPacket, cnt, 32, 0);
            stringHandle.bytesCopy(searchPacket, cnt, btcodename, 0, btcodename.Length);

            // totalSize is fixed here for the whole update; device_sendCode checks every request
            // against it.
            totalSize = codeData.Length;
            // The name field ends at 35, so the size goes little-endian into bytes 36 to 39, e.g.
            // 10260 (0x2814) is sent as 14 28 00 00.
            cnt = 36;
            searchPacket[cnt++] = (byte)totalSize;
            searchPacket[cnt++] = (byte)(totalSize >> 8);
            searchPacket[cnt++] = (byte)(totalSize >> 16);
            searchPacket[cnt++] = (byte)(totalSize >> 24);



            // CRC over the 40 bytes so far, stored low byte first at 40 and 41, giving a 42-byte
            // packet.
            ushort crcode = stringHandle.CRC16(searchPacket, cnt);
            searchPacket[cnt++] = (byte)crcode;
            searchPacket[cnt++] = (byte)(crcode >> 8);


            // Encrypted in place after the CRC is added, so the CRC covers the plain bytes.
            boot_encrypt(START_PAK_KEY, searchPacket, cnt);

            bootTxBytes(searchPacket, cnt);

            // The reply is checked as received, without decrypting it.
            byte[] rx = uartRxLine(new string[] { "\r\n" }, 2000);


            if (rx == null)
            {
                update.AppendText(bootstateBox, "设备响应超时，请重新开始！\r\n");
            }

            else if (rx[0] != START_BYTE0 || rx[1] != (byte)~START_BYTE0 || rx.Length != (36 + 16))
            {
                // A known plain-text error line gets its own message; every mismatch also gets the
                // generic message and the raw reply.
                if (stringFromBytes(rx) == "error search:len\r\n")
                {
                    update.AppendText(bootstateBox, "数据长度错误！\r\n");
                }
                if (stringFromBytes(rx) == "error search:start\r\n")
                {
                    update.AppendText(bootstateBox, "数据起始位错误！\r\n");
                }
                if (stringFromBytes(rx) == "error search:crc\r\n")
                {
                    update.AppendText(bootstateBox, "数据校验错误！\r\n");
                }
                if (stringFromBytes(rx) == "error search:tSize\r\n")
                {
                    update.AppendText(bootstateBox, "数据代码总大小错误！\r\n");
                }
                update.AppendText(bootstateBox, "不匹配的设备！\r\n请重新开始\r\n");
                update.AppendText(bootstateBox, System.Text.Encoding.Default.GetString(rx));

                bootTxString("NO");

            }
            else
            {
                // CRC over bytes 0 to 47, compared with the little-endian value in bytes 48 and
                // 49.
                ushort crcode16 = stringHandle.CRC16(rx, 48);
                if (crcode16 != (rx[48] | (rx[49] << 8)))
                {
                    update.AppendText(bootstateBox, "数据校验错误！\r\n请重新开始\r\n");
                    bootTxString("NO");
                    return -1;
                }
                if (rx[2] == 2)
                {
                    update.AppendText(bootstateBox, "发现一台设备！\r\n");


                    // Prints bytes 34 to 45 as 24 hex digits, each padded to two digits, so 0x0A
                    // shows as "0A".
                    update.AppendText(bootstateBox, "控制器ID流水号:"
                                                    + (rx[34].ToString("X").Length == 1 ? "0" + rx[34].ToString("X") : rx[34].ToString("X"))
                                                    + (rx[35].ToString("X").Length == 1 ? "0" + rx[35].ToString("X") : rx[35].ToString("X"))
                                                    + (rx[36].ToString("X").Length == 1 ? "0" + rx[36].ToString("X") : rx[36].ToString("X"))
                                                    + (rx[37].ToString("X").Length == 1 ? "0" + rx[37].ToString("X") : rx[37].ToString("X"))
                                                    + (rx[38].ToString("X").Length == 1 ? "0" + rx[38].ToString("X") : rx[38].ToString("X"))
                                                    + (rx[39].ToString("X").Length == 1 ? "0" + rx[39].ToString("X") : rx[39].ToString("X"))
                                                    + (rx[40].ToString("X").Length == 1 ? "0" + rx[40].ToString("X") : rx[40].ToString("X"))
                                                    + (rx[41].ToString("X").Length == 1 ? "0" + rx[41].ToString("X") : rx[41].ToString("X"))
                                                    + (rx[42].ToString("X").Length == 1 ? "0" + rx[42].ToString("X") : rx[42].ToString("X"))
                                                    + (rx[43].ToString("X").Length == 1 ? "0" + rx[43].ToString("X") : rx[43].ToString("X"))
                                                    + (rx[44].ToString("X").Length == 1 ? "0" + rx[44].ToString("X") : rx[44].ToString("X"))
                                                    + (rx[45].ToString("X").Length == 1 ? "0" + rx[45].ToString("X") : rx[45].ToString("X"))
                                                    + "\r\n");


					
                    update.AppendText(bootstateBox, "已准备就绪，固件名称：" + codeName + "\r\n");
                    update.AppendText(bootstateBox, "等待设备请求...\r\n");

                    bootTxString("OK");
                    return 1;

                }
                else
                {
                    update.AppendText(bootstateBox, "数据包标志错误！\r\n请重新开始\r\n");
                    bootTxString("NO");

                }



            }


            return -1;
        }

        /// <summary>
        /// Decodes with the system default encoding; the replies compared against are plain ASCII
        /// lines.
        /// </summary>
        string stringFromBytes(byte[] bytes)
        {
            return System.Text.Encoding.Default.GetString(bytes);
        }

        delegate void invokeer_t();
        /// <summary>
        /// Appends the bytes as two-digit hex values each followed by a space, e.g. {0x0A, 0xFF}
        /// becomes "0A FF ", and uses Invoke so the text box is written on its UI thread.
        /// </summary>
        void appendBytes(TextBox box, byte[] append)
        {
            string str = "";
            for (int i = 0; i < append.Length; i++)
            {
                if (append[i] > 0xf)
                {
                    str += append[i].ToString("X") + " ";
                }
                else
                {
                    str += "0" + append[i].ToString("X") + " ";
                }



            }
            box.Invoke(new invokeer_t(() =>
            {
                box.AppendText(str);

            }));


        }


        /// <summary>
        /// Serves the device's chunk requests until it reports a result. Returns true only on the
        /// exact line "appTotalSize:" plus totalSize plus "\r\n". A timeout, an "error search:" or
        /// "error at:" line, or a size mismatch ends it with false. Malformed or out-of-range
        /// requests are answered "NO" and the loop waits for the next line.
        /// </summary>
        bool device_sendCode()
        {


            ushort rxCrc;
            ushort crc=0;
			// Offset of the previous request, compared with each new one to detect repeats.
			uint appStartTo=0;
			// Counts consecutive requests for the same offset and is reset whenever the offset
			// moves. The first request at offset 0 matches the initial value, so it counts as 1
			// and prints no progress line.
			int errorSame=0;

            if(binFileName=="" ||codeData==null )
            {
                messagebox_show("请选择bin文件！");
                return false;
            }


            while (true)
            {
				uint appByte=0;
				int appSize=0;

										
                byte[] rx = uartRxLine(new string[]{"\r\n"}, 2000);

                if (rx == null)
                {
                    update.AppendText(bootstateBox, "升级失败，设备响应超时，请重试！\r\n");
                    break;
                }

                // A valid request is exactly 14 bytes, starts with the two start bytes and has
                // command 3; anything else is checked as a text line.
                if (rx[0] != START_BYTE0 || rx[1] != (byte)~START_BYTE0 || rx.Length != 14 || rx[2] != 3)
                {
                    if (stringFromBytes(rx).IndexOf("error search:") >= 0)
                    {
                        update.AppendText(bootstateBox, "升级失败！\r\n");
                        break;
                    }
                   else if (stringFromBytes(rx).IndexOf("error at:") >= 0)
                    {

                        update.AppendText(bootstateBox, "设备反馈："); 
                        update.AppendText(bootstateBox,rx);
                       
                       
					   // Percentage of the last requested offset, computed in ulong so 100 ×
					   // offset cannot overflow; e.g. offset 5130 of 10260 shows 50%.
					   update.AppendText(bootstateBox, "\r\n设备尝试请求 " + errorSame + " 次，进度："
													+ (int)(((ulong)100 * appStartTo)/(uint)totalSize)
													+ "%，升级失败！\r\n");
                        break;
                        
                    }

                    else if (stringFromBytes(rx) == "appTotalSize:" + totalSize + "\r\n")
                    {

                        update.AppendText(bootstateBox, "升级成功！\r\n");
                        bootTxString("OK");

                        update.ProgressUpdate(bootstateBar, 100);
                        return true;
                    }
                    else if (stringFromBytes(rx).IndexOf("appTotalSize:") >= 0)
                    {

                        update.AppendText(bootstateBox, "升级失败，程序大小不匹配，请重试！\r\n");
                        bootTxString("NO");
                        break;

                    }
                    else
                    {

                        // Unrecognized line: refuse it and keep waiting.
                        bootTxString("NO");
                    }
                }

                else
                {
                    // Bytes 0 to 9 are covered by the CRC held little-endian in bytes 10 and 11; a
                    // bad CRC is refused.
                    crc = stringHandle.CRC16(rx, 10);
                    rxCrc = (ushort)(rx[10] | (rx[11] << 8));

                    if (rxCrc != crc)
                    {

                        bootTxString("NO");
                        continue;
                    }



                    // Requested offset, little-endian in bytes 4 to 7.
                    appByte = rx[4];


                    appByte |= (uint)rx[5] << 8;
                    appByte |= (uint)rx[6] << 16;
                    appByte |= (uint)rx[7] << 24;

                    if (appByte > totalSize)
                    {

                        bootTxString("NO");
                        continue;
                    }

                    // Requested length, little-endian in bytes 8 and 9; it must be 1 to
                    // MCU_FLASH_SECTOR_SIZE.
                    appSize = rx[8];
                    appSize |= rx[9] << 8;
                    if (appSize > MCU_FLASH_SECTOR_SIZE || appSize == 0)
                    {

                        bootTxString("NO");
                        continue;
                    }

                    // The chunk must end inside the file; e.g. offset 9234 with length 1026 ends
                    // at 10260 and passes for a 10260-byte file.
                    if (appByte + appSize > totalSize)
                    {

                        bootTxString("NO");
                        continue;
                    }


                    // A different offset resets the repeat count and updates the progress text and
                    // bar; the same offset again is counted in errorSame.
                    if (appStartTo != appByte)
                    {
                        errorSame=0;
                        update.AppendText(bootstateBox, "升级进度： " + appByte + "/" + totalSize + " 字节。\r\n");
                        update.ProgressUpdate(bootstateBar, (int)(((ulong)100 * appByte) / (uint)totalSize));
                    }
                    else
                    {
					
                        errorSame++;
                    }

                    appStartTo = appByte;
                    // Reply layout: start bytes, command 4, a zero byte, the echoed offset and
                    // length, appSize bytes of code from codeData, then a 2-byte CRC; e.g. a
                    // 1026-byte chunk gives a 1038-byte packet.
                    byte[] tx = new byte[appSize + (4 + 2 + 4 + 2)];
                    tx[0] = START_BYTE0;
                    tx[1] = (byte)~START_BYTE0;
                    tx[2] = 4;
                    tx[3] = 0;
                    tx[4] = rx[4];
                    tx[5] = rx[5];
                    tx[6] = rx[6];
                    tx[7] = rx[7];
                    tx[8] = rx[8];
                    tx[9] = rx[9];
                    stringHandle.bytesCopy(tx, 10, codeData, (int)appByte, appSize);

                    // CRC over header and data, then the whole packet including the CRC is
                    // encrypted with the session key.
                    crc = stringHandle.CRC16(tx, (ushort)(appSize + 10));
                    tx[appSize + 10] = (byte)crc;
                    tx[appSize + 11] = (byte)(crc >> 8);

                    boot_encrypt(key, tx, (ushort)(appSize + 12));
                    bootTxBytes(tx, appSize + 12);

                }






            }



            return false;
        }
        
        
        
        
        
        
        
		

        /// <summary>
        /// Checks the port and file, loads the whole bin file into codeData on the UI thread, then
        /// runs the search and transfer on bootthread, which the stop handler may abort.
        /// </summary>
        void btbootStartClick_cb(object sender, EventArgs e)
        {

            if (uart.port.IsOpen == false)
            {
                messagebox_show("请先打开串口！");
                return;
            }

            if (binFileName == "")
            {
                messagebox_show("请先选择正确的bin文件！");
                return;
            }
            try
            {
                // Any exception while opening or reading falls to the catch below, which closes
                // the stream and asks for a valid file.
                stream = new FileStream(binFileName, FileMode.Open, FileAccess.Read);
                // Only files whose size is a whole, non-zero multiple of 1026 bytes are accepted.
                if (stream.Length == 0 || stream.Length % 1026 != 0)
                {
                    stream.Close();
                    messagebox_show("bin文件非法！");
                    return;
                }
                // The whole file is held in memory; device_search takes totalSize from this array.
                codeData = new byte[stream.Length];
                stream.Read(codeData, 0, codeData.Length);
                stream.Close();
                stream.Dispose();
            }
            catch
            {

                if (stream != null) stream.Close();
                messagebox_show("请先选择正确的bin文件！");
                return;
            }

            // The update runs on a worker thread so the UI stays responsive. btbootStart_cbs
            // and btbootStart_cbe are called on that thread, before and after the update.
            bootthread = new Thread(() =>
            {


                if (btbootStart_cbs != null)
                {
                    btbootStart_cbs();
                }

                // Tells the device to enter boot mode, then waits 20 ms before the search packet.
                bootTxString("boot_Now");

                Thread.Sleep(20);
                if (device_search() == 1)
                {
                    // The transfer runs only after a successful search, since it needs the key and
                    // totalSize set there.
                    device_sendCode();
                }



                if (btbootStart_cbe != null)
                {
                    btbootStart_cbe();
                }


            });
            // Written directly because this still runs on the UI thread, before the worker starts.
            bootstateBox.Text += "开始升级，正在获取产品信息...\r\n";
            bootthread.Start();

        }

        /// <summary>
        /// Asks the device to start its application and reports the reply from a worker thread; a
        /// reply matching none of the three expected lines is not reported.
        /// </summary>
        void btbootRunAppClick_cb(object sender, EventArgs e)
        {
            if (uart.port.IsOpen == false)
            {
                messagebox_show("请先打开串口！");
                return;
            }
            Thread t = new Thread(() =>
            {


                bootTxString("boot_RunApp");



                byte[] rx = uartRxLine(new string[] { "\r\n" }, 2000);

                if (rx == null)
                {
                    update.AppendText(bootstateBox, "设备响应超时，请重新开始！\r\n");
                }
                else
                {
                    if (stringFromBytes(rx) == "successful\r\n")
                    {
                        update.AppendText(bootstateBox, "运行App！\r\n");
						// Only a successful start calls bootStateClear_cb.
						if(bootStateClear_cb!=null)bootStateClear_cb();
                    }
                    if (stringFromBytes(rx) == "App state is not OK\r\n")
                    {
                        update.AppendText(bootstateBox, "App状态错误！\r\n");
                    }
                    if (stringFromBytes(rx) == "It is booting now,please wait!\r\n")
                    {
                        update.AppendText(bootstateBox, "升级中，不能运行APP，请稍候！\r\n");
                    }


                }

            });


            t.Start();


        }

        /// <summary>
        /// Aborts any running update thread, sends "boot_Stop" and reports the device's answer.
        /// </summary>
        void btbootStopClick_cb(object sender, EventArgs e)
        {
            if (uart.port.IsOpen == false)
            {
                messagebox_show("请先打开串口！");
                return;
            }
            Thread t = new Thread(() =>
                                  {


                                      if (bootthread != null) bootthread.Abort();
                                      byte[] rx = System.Text.Encoding.Default.GetBytes("boot_Stop");

                                      bootTxBytes(rx, rx.Length);

                                      rx = uartRxLine(new string[] { "\r\n" }, 2000);

                                      if (rx == null)
                                      {
                                          update.AppendText(bootstateBox, "设备响应超时，请重试！\r\n");
                                      }
                                      else
                                      {   
                                          string recv=System.Text.Encoding.Default.GetString(rx);
                                          if (recv == "stop failed\r\n")
                                          {
                                              update.AppendText(bootstateBox, "停止升级失败.\r\n");
                                          }
                                          if (recv == "stop successful\r\n")
                                          {
                                              update.AppendText(bootstateBox, "停止升级成功.\r\n");
                                          }


                                      }
                                      // Called whatever the reply, so the end callback still runs
                                      // when the update thread was aborted before its own call; if
                                      // that thread had already finished, it runs a second time.
                                      if (btbootStart_cbe != null)
                                      {
                                          btbootStart_cbe();
                                      }


                                  });

            t.Start();


        }


        /// <summary>
        /// Queries the device's boot state with a one-second timeout and maps each known state line
        /// to a message; any other line means the device is not recognized or not in boot mode.
        /// </summary>
        void btbootDtuStateClick_cb(object sender, EventArgs e)
        {
            if (uart.port.IsOpen == false)
            {
                messagebox_show("请先打开串口！");
                return;
            }
            Thread t = new Thread(() =>
            {


                byte[] rx = System.Text.Encoding.Default.GetBytes("boot_State");

                bootTxBytes(rx, rx.Length);

                rx = uartRxLine(new string[] { "\r\n" }, 1000);

                if (rx == null)
                {
                    update.AppendText(bootstateBox, "设备响应超时，请重试！\r\n");
                }
                else
                {
                    string str = System.Text.Encoding.Default.GetString(rx);
                    if (str == "state wait loc boot\r\n")
                    {
                        update.AppendText(bootstateBox, "等待本地升级中.\r\n");
                    }
                    else if (str == "state net boot\r\n")
                    {
                        update.AppendText(bootstateBox, "网络升级中.\r\n");
                    }
                    else if (str == "state 232 boot\r\n")
                    {
                        update.AppendText(bootstateBox, "232升级中.\r\n");
                    }
                    else if (str == "state 485 boot\r\n")
                    {
                        update.AppendText(bootstateBox, "485升级中.\r\n");
                    }
					
					
					
                    else
                    {
                        update.AppendText(bootstateBox, "非法的设备或者设备未进入boot状态\r\n");
                    }

                }


            });
            t.Start();

        }

		/// <summary>
		/// Runs on the UI thread, so the box is cleared directly, then bootStateClear_cb is called
		/// if set.
		/// </summary>
		void btbootStateClearClick_cb(object sender, EventArgs e)
		{
			bootstateBox.Text="";
			if(bootStateClear_cb!=null)bootStateClear_cb();
		}

    }
}
