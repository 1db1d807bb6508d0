/*
 * Wraps the pinpad's serial port and turns its event-driven input into blocking reads. A static
 * DataReceived handler collects incoming bytes into a static buffer, and a static semaphore lets
 * Read wait until the expected byte count arrives or the timeout passes. All instances therefore
 * share one receive buffer and one semaphore. Open clears the buffers, Write sends raw bytes, and
 * Close or Unblock release any read that is still waiting.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

using TALVITRO.CommonLibrary.Helpers;


namespace TALVITRO.PinPadLibrary.Control
{
    public class PinpadSerialPort : IDisposable
    {
        /// <summary>
        /// Shared by every instance: the handler appends to this list, and Read clears it before
        /// each wait.
        /// </summary>
        private static List<byte> _response;
        /// <summary>
        /// The number of bytes Read waits for; -1 means it is taken from the frame's length header
        /// once three bytes have arrived.
        /// </summary>
        private static int _BytesCount;
        /// <summary>
        /// Each Read creates a new semaphore with count 0 and maximum 1; the field is null when no
        /// read is pending.
        /// </summary>
        private static Semaphore _pool;

        /// <summary>
        /// Nombre logico del puerto.
        /// Ej. COM1 para puertos físicos, COM2 para puertos virtuales, etc.
        /// </summary>
        private string _Port;
        public string Port
        {
            get { return _Port; }
        }


        SerialPort _serialPort;

        /// <summary>
        /// Defaults to 115200 baud, no parity, one stop bit and 8 data bits.
        /// </summary>
        public PinpadSerialPort(string pPort)
            : this(pPort, 115200, Parity.None, StopBits.One, 8)
        {
        }

        public PinpadSerialPort(string pPort, int pBaudRate, Parity pParity, StopBits pStopBits, int pDataBits)
        {
            _Port = pPort;
            _serialPort = new SerialPort(pPort);
            _response = new List<byte>();
            _serialPort.BaudRate = pBaudRate;
            _serialPort.Parity = pParity;
            _serialPort.StopBits = pStopBits;
            _serialPort.DataBits = pDataBits;
            _serialPort.Handshake = Handshake.None;
            _serialPort.RtsEnable = true;
            // The handler is static and writes to the static fields, so bytes from any instance
            // land in the same buffer.
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
        }

        /// <summary>
        /// Open failures are swallowed; callers must check IsOpen afterwards.
        /// </summary>
        public void Open()
        {
            try
            {
                if (!_serialPort.IsOpen)
                    _serialPort.Open();
                // Free empties the receive list and both driver buffers, so stale bytes from an
                // earlier exchange are not read as part of the next reply.
                Free();
            }
            catch
            {
            }
        }

        public bool IsOpen { get { return _serialPort.IsOpen; } }

        public void Close()
        {
            GC.SuppressFinalize(_serialPort);
            if (_serialPort.IsOpen)
            {
                System.Threading.Thread.Sleep(100);
                _serialPort.Close();
            }
            _serialPort.Dispose();

            // Releasing the semaphore wakes a Read that may still be waiting, so it returns with
            // whatever bytes have arrived.
            if (_pool != null)
                _pool.Release();
        }

        /// <summary>
        /// Disposes the port and drops the reference, so this instance cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _serialPort.Dispose();
            _serialPort = null;
            Console.WriteLine("Serial disposado.");
        }

        public void Free()
        {
            _response.Clear();
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
        }

        public void Write(byte[] pBytesBuffer, int pOffset, int pCount)
        {
            Console.Write("\nSerialSend: ");
            Console.WriteLine("{0} bytes", pCount);
            _serialPort.Write(pBytesBuffer, pOffset, pCount);
        }

        public void Write(byte pByte)
        {
            var buffer = new byte[2];
            buffer[0] = pByte;
            Write(buffer, 0, 1);
        }

        /// <summary>
        /// A pCount of -1 lets the handler read the expected size from the frame header. The result
        /// holds everything received by the end of the wait, which may fall short of pCount on a
        /// timeout, and it is null when nothing arrived.
        /// </summary>
        public byte[] Read(int pCount, int pTimeout)
        {   
            _pool = new Semaphore(0, 1);
            _response.Clear();
            _BytesCount = pCount;
            // The wait is bounded by pTimeout milliseconds and ends early when the handler
            // releases the semaphore.
            MyTask.WaitAll(new MyTask[] { MyTask.Run(() => { if (_pool != null) _pool.WaitOne(); }) }, pTimeout);
            if (_pool != null)
            {
                // The release lets a helper task that is still blocked finish after a timeout, and
                // clearing _pool tells the handler that no read is pending.
                _pool.Release(1);
                _pool = null;
            }
            // This pause adds 100 ms to every read, including successful ones.
            Thread.Sleep(100);

            if (_response.Count > 0)
                return _response.ToArray();

            return null;
        }

        /// <summary>
        /// Returns 0 both when nothing arrives and when the received byte is 0, so callers compare
        /// the result against a specific expected byte.
        /// </summary>
        public byte Read(int pTimeout)
        {
            var value = Read(1, pTimeout);
            if (value != null)
                return value[0];
            return 0;
        }

        private static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var serial = (SerialPort)sender;
                int bytesAvailables = serial.BytesToRead;

                // DataReceived can fire with nothing to read; returning early leaves the buffer
                // unchanged.
                if (bytesAvailables <= 0)
                    return;

                var buffer = new byte[bytesAvailables];

                if (serial.Read(buffer, 0, bytesAvailables) > 0)
                    _response.AddRange(buffer);

                // The frame length is known only after STX and the two length bytes arrive, and
                // the whole frame is that length plus 8 (STX, two length bytes, ETX and four CRC
                // bytes). For example, length bytes 0x00, 0x14 mean 20 + 8 = 28 bytes are
                // expected.
                if (_BytesCount < 0)
                {
                    if (_response.Count < 3)
                        return;

                    _BytesCount = _response[1] * 256 + _response[2] + 8;
                }

                // Bytes keep accumulating across events until the expected count is reached.
                if (_response.Count < _BytesCount)
                    return;

                Console.Write("\nSerialReceive: ");
                Console.WriteLine("{0} bytes", _response.Count);

                // Wakes the waiting Read once enough bytes have arrived.
                if (_pool != null)
                    _pool.Release();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Debug helper that prints the bytes as uppercase hex pairs with no separators.
        /// </summary>
        public static void printHexa(byte[] hexa)
        {
            foreach (byte hex in hexa)
            {
                Console.Write("{0:X2}", hex);
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Lets a pending Read return early; Transport calls this after a send that expects no
        /// reply.
        /// </summary>
        internal void Unblock()
        {
            if (_pool != null)
                _pool.Release();
        }
    }
}
