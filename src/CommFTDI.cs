/*
 * Talks to one FTDI USB serial device by calling the native FTD2XX.dll driver through P/Invoke.
 * GetPorts lists the attached devices and returns the serial numbers of those that pass an ID
 * filter. open takes one of those strings, opens the device, sets its timeouts, latency timer and
 * USB parameters, and purges it. After that, send and read move bytes through two unmanaged
 * 3000-byte buffers owned by the instance. Native calls on a handle run under a Monitor on one
 * static lock, so all instances serialize against each other. _handle doubles as the open flag:
 * zero means closed, and most methods check it before calling the driver.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace ZennoRix.Communication
{
    /**
     * FDTI 转接芯片的通讯模块
     */ 
    public class CommFTDI : ICommunicator
    {
        /// <summary>
        /// Status codes returned by every FTD2XX import below. Members take consecutive values from
        /// 0 in declaration order, and that order alone maps a native return code to a name, so it
        /// must not be changed or gapped.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,

            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR,
        };

        /**
         * Exception
         */
        public class EFTDIException : System.Exception
        {
            // 错误类型
            private FT_STATUS _ftCode;
            /// <summary>
            /// The only constructor is the parameterless one, and it sets FT_OTHER_ERROR, so as
            /// shown this property always returns FT_OTHER_ERROR.
            /// </summary>
            public FT_STATUS FTCode { get { return _ftCode; } }
            public string FTCodeStr
            {
                get
                {
                    // A value outside the enum, such as one cast from an unlisted native code,
                    // falls to default and gives null, so callers must allow for a null string.
                    switch (_ftCode)
                    {
                        case FT_STATUS.FT_DEVICE_NOT_FOUND: return "FT_DEVICE_NOT_FOUND";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED: return "FT_DEVICE_NOT_OPENED";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_ERASE: return "FT_DEVICE_NOT_OPENED_FOR_ERASE";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE: return "FT_DEVICE_NOT_OPENED_FOR_WRITE";
                        case FT_STATUS.FT_EEPROM_ERASE_FAILED: return "FT_EEPROM_ERASE_FAILED";
                        case FT_STATUS.FT_EEPROM_NOT_PRESENT: return "FT_EEPROM_NOT_PRESENT";
                        case FT_STATUS.FT_EEPROM_NOT_PROGRAMMED: return "FT_EEPROM_NOT_PROGRAMMED";
                        case FT_STATUS.FT_EEPROM_READ_FAILED: return "FT_EEPROM_READ_FAILED";
                        case FT_STATUS.FT_EEPROM_WRITE_FAILED: return "FT_EEPROM_WRITE_FAILED";
                        case FT_STATUS.FT_FAILED_TO_WRITE_DEVICE: return "FT_FAILED_TO_WRITE_DEVICE";
                        case FT_STATUS.FT_INSUFFICIENT_RESOURCES: return "FT_INSUFFICIENT_RESOURCES";
                        case FT_STATUS.FT_INVALID_ARGS: return "FT_INVALID_ARGS";
                        // The text for FT_INVALID_BAUD_RATE, FT_IO_ERROR, FT_OK and FT_OTHER_ERROR
                        // lacks the FT_ prefix, so compare FTCode rather than this string.
                        case FT_STATUS.FT_INVALID_BAUD_RATE: return "INVALID_BAUD_RATE";
                        case FT_STATUS.FT_INVALID_HANDLE: return "FT_INVALID_HANDLE";
                        case FT_STATUS.FT_INVALID_PARAMETER: return "FT_INVALID_PARAMETER";
                        case FT_STATUS.FT_IO_ERROR: return "IO_ERROR";
                        case FT_STATUS.FT_OK: return "OK";
                        case FT_STATUS.FT_OTHER_ERROR: return "OTHER_ERROR";
                        default:
                            return null;
                    }
                }
            }

            public EFTDIException()
            {
                _ftCode = FT_STATUS.FT_OTHER_ERROR;
            }
        };

        
        // 1  打开和关闭USB设备的串口
        /**
         * \param ppname Name of the FTDI, can be like A234 or A2
         * \param hdl Handle that can be used by the driver    

         */ 
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_OpenEx(
            IntPtr ppName,
            uint Flags,
            ref uint ftHandle);     ///  Handle that can be used by the driver

        /** 
         * \param dwIndex  is index of the device, specified from 0 to the number indicated by FT_CreateDeviceInfoList().
         * \param lpdwFlags   Flags, indicates if device is being used.
         * \param lpdwType    Type of FTDI Device 
         * \param lpdwID      Like 0x403080406 for UM232R device
         * \param lpdwLocId   Index of the element in the FTDI driver
         * \param lpSerialNumber  Ptr to a char array that can store the serial number (16+1 byte)
         * \param lpDescription   Ptr to a char string that can store the description of the device (64+1 byte)
         * \param ftHandle   Handle to be used to access the device
         * \returns Result of the operation.
         */
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetDeviceInfoDetail(uint dwIndex, 
            ref uint lpdwFlags, 
            ref uint lpdwType, 
            ref uint lpdwID,
            ref uint lpdwLocId, 
            IntPtr lpSerialNumber, 
            IntPtr lpDescription, 
            ref uint ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetQueueStatus(uint ftHandle, ref uint dwRxBytes);


        /// <summary>
        /// open passes 15 and 50, the read and write timeouts in milliseconds, so an FT_Read that
        /// cannot fill its request returns short after about 15 ms.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetTimeouts(uint ftHandle, uint ReadTimeout, uint WriteTimeout);

        /// <summary>
        /// open sets this to 2 ms, the time the chip holds a partly filled packet before passing it
        /// to the host.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetLatencyTimer(uint ftHandle, byte ucLatency);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetUSBParameters(uint ftHandle, UInt32 ulInTransferSize, UInt32 ulOutTransferSize);

        // 2 读写数据
        /// <summary>
        /// This function returns the number of FTDI device connected to the system.
        /// </summary>
        /// The function allocates internal storage for the device information and must be called before FT_GetDeviceInfoDetail.  
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_CreateDeviceInfoList(ref uint lpdwNumDevs);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Open(uint uiPort, ref uint ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Close(uint ftHandle);

        /// <summary>
        /// The driver writes up to dwBytesToRead bytes into lpBuffer, so the buffer must hold that
        /// many; this is why read(uint) keeps _read_len at or below 3000.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Read(uint ftHandle, IntPtr lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Write(uint ftHandle, IntPtr lpBuffer, uint dwBytesToRead, ref uint lpdwBytesWritten);

        // 3 串口配置
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDataCharacteristics(uint ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetFlowControl(uint ftHandle, Char usFlowControl, byte uXon, byte uXoff);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetModemStatus(uint ftHandle, ref uint lpdwModemStatus);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Purge(uint ftHandle, uint dwMask);

        /// <summary>
        /// ioGetRXQueueSize keeps only the first out value, the receive queue length; the transmit
        /// count and event status are discarded.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetStatus(uint ftHandle,
                                       ref uint lpdwAmountInRxQueue,
                                       ref uint lpdwAmountInTxQueue,
                                       ref uint lpdwEventStatus);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ResetDevice(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDivisor(uint ftHandle, Char usDivisor);


        /// <summary>
        /// Raw driver handle; zero means no device is open.
        /// </summary>
        public uint Handle
        {
            get
            {
                return _handle;
            }
        }
        
        /// <summary>
        /// Receive buffer of 3000 bytes, allocated once in the constructor and never freed.
        /// </summary>
        private IntPtr _p_read_buffer;
        /// <summary>
        /// Transmit buffer of 3000 bytes, same lifetime as _p_read_buffer.
        /// </summary>
        private IntPtr _p_write_buffer;
        private uint _handle;
        /// <summary>
        /// Byte count that read() requests. It is 0 until read(uint) sets it, and with 0 an open
        /// device makes read() return an empty array once FT_Read succeeds.
        /// </summary>
        private uint _read_len;
        /// <summary>
        /// Static, so one lock guards every instance. Monitor is re-entrant, which lets open and
        /// flush call close while already holding it.
        /// </summary>
        private static object _lock;
        /// <summary>
        /// Backs Connected. Only a successful open sets it true; a failed open and every close set
        /// it false.
        /// </summary>
        private bool _connected;

        public bool Connected
        {
            get
            {
                return _connected;
            }
        }

        /// <summary>
        /// Opens the device whose serial number is serial_str and returns whether it is now open. A
        /// failing FT_OpenEx gives false, while a failing setup step closes the device and rethrows
        /// the CommException.
        /// </summary>
        public bool open(string serial_str)
        {
            try
            {
                System.Threading.Monitor.Enter(_lock);
                // Any device this instance holds is closed first, so _handle tells this open's outcome.
                close();
                // The NUL is appended because the driver reads ppName as a C string. ASCII gives
                // one byte per char, so the copied serial.Length bytes include the terminator; for
                // example, "A2" becomes 3 bytes in a 4-byte block.
                string serial = serial_str + '\0';

                IntPtr ptrADDR = Marshal.AllocHGlobal(serial.Length + 1);
                byte[] tmp = System.Text.Encoding.ASCII.GetBytes(serial);
                Marshal.Copy(tmp, 0, ptrADDR, serial.Length);

                uint ftHandle = 0;
                FT_STATUS ftStatus;

                ftStatus = FT_OpenEx(ptrADDR, ((uint)1 << 30) | 1, ref ftHandle);

                // Freed before the status is checked, so both the success path and the failure
                // path release the block.
                Marshal.FreeHGlobal(ptrADDR);

                if (ftStatus == FT_STATUS.FT_OK)
                {
                    try
                    {
                        // Stored before configuring, so the close() in the catch below can release
                        // the handle if a setup step fails.
                        _handle = ftHandle;

                        ftStatus = FT_SetTimeouts(_handle, 15, 50);
                        if (ftStatus != FT_STATUS.FT_OK)
                            throw new CommException(
                                    String.Format("Open failed: FT_OpenEx: {0}!", ftStatus)
                                );

                        ftStatus = FT_SetUSBParameters(_handle, 0, 0);
                        if (ftStatus != FT_STATUS.FT_OK)
                            throw new CommException(
                                    String.Format("Open failed: FT_OpenEx: {0}!", ftStatus)
                                );

                        ftStatus = FT_SetLatencyTimer(_handle, 2);
                        if (ftStatus != FT_STATUS.FT_OK)
                            throw new CommException(
                                    String.Format("Open failed: FT_OpenEx: {0}!", ftStatus)
                                );

                        // flush needs _handle already set. If its purge fails, flush closes the
                        // device itself; the catch then calls close again, which does nothing once
                        // _handle is zero.
                        flush();
                    }
                    catch (CommException e)
                    {
                        close();
                        throw e;
                    }
                }

                // Success is judged by _handle, which close() above cleared.
                if (_handle != 0)
                {
                    _connected = true;
                    return true;
                }
                else
                {
                    _connected = false;
                    return false;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// _handle is cleared only when FT_Close succeeds, so after a failed close the handle stays
        /// set while _connected still becomes false.
        /// </summary>
        public void close()
        {
            try
            {
                System.Threading.Monitor.Enter(_lock);

                // The short-circuit skips FT_Close when nothing is open, so calling close on a
                // closed instance only clears _connected.
                if (_handle != 0 && FT_Close(_handle) == FT_STATUS.FT_OK)
                    _handle = 0;
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }

            _connected = false;
        }

        /// <summary>
        /// Throws CommClosedException when nothing is open. If FT_Purge fails, it closes the device
        /// before throwing CommException.
        /// </summary>
        public void flush()
        {
            FT_STATUS ftStatus;

            if (_handle == 0)
                throw new CommClosedException();

            try
            {
                System.Threading.Monitor.Enter(_lock);


                    if ((ftStatus = FT_Purge(_handle, 1)) != FT_STATUS.FT_OK)
                    {
                        close();
                        throw new CommException(
                                String.Format("Flush failed: FT_Purge: {0}!", ftStatus)
                            );
                    }
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// A CommException from the write closes the device before it is rethrown, so callers must
        /// open again after a failed send. An oversized or null packet throws before the try-catch
        /// and leaves the device open.
        /// </summary>
        public void send(byte[] a_packet)
        {
            FT_STATUS ftStatus;

            try
            {
                if (_handle == 0)
                    throw new CommClosedException();

                // The shared 3000-byte buffer is filled under the lock; a packet longer than 3000
                // bytes or a null packet throws before any write.
                if (a_packet.Length > 3000)
                    throw new ArgumentOutOfRangeException(nameof(a_packet));
                uint writeSize = 0;
                try
                {
                    System.Threading.Monitor.Enter(_lock);

                        // The copy and the write share one lock hold, so another thread's send on
                        // this instance cannot overwrite _p_write_buffer between them.
                        Marshal.Copy(a_packet, 0, _p_write_buffer, a_packet.Length);
                        if ((ftStatus = FT_Write(_handle, _p_write_buffer, (uint)a_packet.Length, ref writeSize))
                        != FT_STATUS.FT_OK)
                            throw new CommException(
                                    String.Format("Send Comm failed: WriteFile: {0}!", ftStatus)
                                );

                }
                finally
                {
                    System.Threading.Monitor.Exit(_lock);
                }			

                // A partial write counts as a failure; for example, 10 of 12 bytes accepted leads
                // through the catch below to close().
                if (writeSize != a_packet.Length)
                    throw new CommException(
                            String.Format("Send Comm failed: WriteFile: {0}!", ftStatus)
                        );
            }
            catch (CommException e)
            {
                close();
                throw e;
            }
        }

        public byte[] read(uint aSize)
        {
            // The requested size is kept in _read_len and reused by later calls to the
            // parameterless read(); a size above the 3000-byte receive buffer is refused.
            if (aSize > 3000)
                throw new ArgumentOutOfRangeException(nameof(aSize));
            _read_len = aSize;
            return read();
        }

        /// <summary>
        /// Returns exactly _read_len bytes, or null when nothing is open or fewer bytes are queued;
        /// it never waits for data. For example, with _read_len 8, a queue of 5 gives null, and a
        /// queue of 12 gives 8 bytes and leaves 4 for the next call.
        /// </summary>
        public byte[] read()
        {
            if (_handle == 0)
                return null;

            // The queue check and FT_Read take the lock separately, so another thread may drain
            // the queue between them; the resulting short read surfaces as the exception below.
            if (ioGetRXQueueSize() >= _read_len)
            {
                uint read_len = 0;

                byte[] data;

                try
                {
                    System.Threading.Monitor.Enter(_lock);
                    // Reads into the shared 3000-byte buffer, which read(uint) keeps _read_len
                    // within.
                    if (FT_Read(_handle, _p_read_buffer, _read_len, ref read_len)
                        != FT_STATUS.FT_OK)
                        throw new CommRutimeErrException();

                    data = new byte[read_len];

                    // Copied before the lock is released, so another thread reading at the same
                    // time cannot overwrite _p_read_buffer first.
                    Marshal.Copy(_p_read_buffer, data, 0, (int)read_len);
                }
                finally
                {
                    System.Threading.Monitor.Exit(_lock);
                }

                // A short read, possible when the 15 ms read timeout expires, throws even though
                // those bytes are already taken from the driver queue.
                if (read_len != _read_len)
                    throw new CommRutimeErrException();

                return data;
            }

            return null;
        }

        /// <summary>
        /// Returns 0 both when nothing is open and when FT_GetStatus fails, so callers cannot tell
        /// a failure from an empty queue.
        /// </summary>
        private UInt32 ioGetRXQueueSize()
        {
            uint amount_in_queue = 0;
            uint amount_in_tx_queue = 0;
            uint event_status = 0;

            if (_handle == 0)
                return 0;

            try
            {
                System.Threading.Monitor.Enter(_lock);
                // Returning inside the try still runs the finally, so the lock is released on this
                // path too.
                if (FT_GetStatus(_handle, ref amount_in_queue, ref amount_in_tx_queue, ref event_status) != FT_STATUS.FT_OK)
                    return 0;
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }

            return amount_in_queue;
        }

        /// <summary>
        /// Returns the serial numbers of devices whose ID has low 16 bits equal to 0x8960. It
        /// closes any open device first, so calling it drops the current connection.
        /// </summary>
        public string[] GetPorts()
        {
            string[] ports = new string[0];

            close();

            int index = 0;

            try
            {
                System.Threading.Monitor.Enter(_lock);

                FT_STATUS ftStatus;

                UInt32 numDevices = 0;

                // A failed list build counts as zero devices, which gives an empty array rather
                // than an exception.
                ftStatus = FT_CreateDeviceInfoList(ref numDevices);
                if (ftStatus != FT_STATUS.FT_OK)
                    numDevices = 0;

                UInt32 flags = 0;
                UInt32 type = 0;
                UInt32 id = 0;
                UInt32 loc_id = 0;
                IntPtr serial;
                IntPtr desc;
                UInt32 handle = 0;

                // Sized for every device, then trimmed by Array.Resize to the count of matches;
                // for example, 3 devices with 1 match give a one-element array.
                ports = new string[numDevices];

                for (UInt32 i = 0; i < numDevices; i++)
                {
                    // Each device gets fresh 64-byte blocks for the serial number and description
                    // strings the driver fills in.
                    desc = Marshal.AllocHGlobal(64);
                    serial = Marshal.AllocHGlobal(64);

                    ftStatus = FT_GetDeviceInfoDetail(i, ref flags, ref type, ref id, ref loc_id, serial, desc, ref handle);

                    if (ftStatus == FT_STATUS.FT_OK)
                    {
                        if ((id & 0xffff) == 0x8960)
                        {
                            ports[index] = Marshal.PtrToStringAnsi(serial);
                            index++;
                        }
                    }

                    Marshal.FreeHGlobal(desc);
                    Marshal.FreeHGlobal(serial);

                    // Checked only after both blocks are freed, so a failing device throws without
                    // keeping them; the finally still releases the lock.
                    if (ftStatus != FT_STATUS.FT_OK)
                        throw new CommException("Get ports failed: FT_GetDeviceInfoDetail!");
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }

            System.Array.Resize(ref ports, index);

            return ports;
        }

        /// <summary>
        /// These three setters do nothing, so the timeouts stay as open set them and no packet
        /// checker is used.
        /// </summary>
        public void set_read_timeout(int a_to_ms)
        {
        }

        public void set_write_timeout(int a_to_ms)
        {
        }

        public void set_pack_checker(IPacketChecker a_checker)
        {
        }

        /// <summary>
        /// Always returns null; no send-then-read exchange takes place.
        /// </summary>
        public byte[] send_and_read(byte[] a_packet)
        {
            return null;
        }

        /// <summary>
        /// Only the buffers are set up here; the device stays closed until open succeeds.
        /// </summary>
        public CommFTDI()
        {
            _handle = 0;

            _p_read_buffer = Marshal.AllocHGlobal(3000);
            _p_write_buffer = Marshal.AllocHGlobal(3000);
        }

        /// <summary>
        /// Creates the single lock shared by every instance before any instance can use it.
        /// </summary>
        static CommFTDI()
        {
            _lock = new object();
        }

    };
}
