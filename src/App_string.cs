namespace A600_4G_01_debugger
{
    /// <summary>
    /// Byte array helpers and the CRC that the boot protocol uses.
    /// </summary>
    class App_string
    {

        public App_string() { }

        public void bytesSet(byte[] dst, int index, int count, byte value)
        {
            for (int i = 0; i < count; i++) dst[index + i] = value;
        }

        public void bytesCopy(byte[] dst, int dstIndex, byte[] src, int srcIndex, int count)
        {
            for (int i = 0; i < count; i++) dst[dstIndex + i] = src[srcIndex + i];
        }

        /// <summary>
        /// CRC-16/MODBUS of the first len bytes: start 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        public ushort CRC16(byte[] data, ushort len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc >>= 1;
                }
            }
            return crc;
        }
    }
}
