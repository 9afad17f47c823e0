// Stand-in for FTDI's FTD2XX_NET driver wrapper (the real one needs the FT232R chip and its driver).
// Only the members IxraDor calls. The one device it lists is named by the setting
// FTD2XX_DEVICE = "SERIAL@HOST:PORT"; its bytes go over a loopback TCP connection to the tester stand-in.
using System;
using System.Net.Sockets;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }

        public enum FT_DEVICE { FT_DEVICE_232R, FT_DEVICE_UNKNOWN }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public static class FT_DATA_BITS { public const byte FT_BITS_8 = 8; }
        public static class FT_STOP_BITS { public const byte FT_STOP_BITS_1 = 0; }
        public static class FT_PARITY { public const byte FT_PARITY_NONE = 0; }
        public static class FT_FLOW_CONTROL { public const ushort FT_FLOW_NONE = 0; }
        public static class FT_PURGE { public const uint FT_PURGE_RX = 1; }

        private TcpClient client;

        public bool IsOpen { get { return client != null; } }

        // "SERIAL@HOST:PORT" from the setting, null when no device is named
        private static string[] Device()
        {
            string s = Environment.GetEnvironmentVariable("FTD2XX_DEVICE");
            if (string.IsNullOrEmpty(s) || s.IndexOf('@') < 1 || s.LastIndexOf(':') < s.IndexOf('@'))
                return null;
            int at = s.IndexOf('@'), colon = s.LastIndexOf(':');
            return new string[] { s.Substring(0, at), s.Substring(at + 1, colon - at - 1), s.Substring(colon + 1) };
        }

        public FT_STATUS GetNumberOfDevices(ref uint devCount)
        {
            devCount = Device() == null ? 0u : 1u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devList)
        {
            string[] dev = Device();
            if (dev == null || devList.Length < 1)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            devList[0] = new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_232R, ID = 0x04036001, SerialNumber = dev[0], Description = "FT232R USB UART" };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            string[] dev = Device();
            if (dev == null || index != 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            try
            {
                client = new TcpClient(dev[1], int.Parse(dev[2]));
                client.NoDelay = true;
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                client = null;
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }

        public FT_STATUS Close()
        {
            if (client != null)
                client.Close();
            client = null;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS Opened() { return client == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK; }

        /// <summary>
        /// These setters ignore their arguments and only report whether a connection is open,
        /// whereas the real driver applies the baud rate, framing, flow control, timeouts and modem
        /// lines to the chip.
        /// </summary>
        public FT_STATUS SetBaudRate(uint baudRate) { return Opened(); }
        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) { return Opened(); }
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) { return Opened(); }
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) { return Opened(); }
        public FT_STATUS SetDTR(bool enable) { return Opened(); }
        public FT_STATUS SetRTS(bool enable) { return Opened(); }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (client == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                client.GetStream().Write(dataBuffer, 0, numBytesToWrite);
                numBytesWritten = (uint)numBytesToWrite;
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            rxQueue = 0;
            if (client == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                rxQueue = (uint)client.Available;
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// This read returns whatever one socket read yields, which can be fewer bytes than asked
        /// for, and waits with no timeout because SetTimeouts is ignored; the real driver's Read
        /// waits for the requested count or until its read timeout.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (client == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                numBytesRead = (uint)client.GetStream().Read(dataBuffer, 0, (int)numBytesToRead);
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// The mask is ignored here, and only received bytes already waiting are read and dropped.
        /// </summary>
        public FT_STATUS Purge(uint purgeMask)
        {
            uint n = 0;
            while (GetRxBytesAvailable(ref n) == FT_STATUS.FT_OK && n > 0)
                Read(new byte[n], n, ref n);
            return Opened();
        }
    }
}
