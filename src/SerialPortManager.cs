/*
 * Owns one serial port for the process and turns its incoming byte stream into packets. The port's
 * DataReceived handler appends raw bytes to a shared list under a lock. A background thread polls
 * that list, searches for a start-of-packet marker, copies the header and then the body into a
 * reusable packet object, and checks each stage with the current protocol. Each packet it
 * produces, accepted or rejected, goes into the ring buffer set by ConfigRingbuffer, so that
 * buffer should be configured before the port is opened. InitializeSerialPort opens the port and
 * starts the thread; StopSerialPort closes the port, clears the run flag and joins the thread.
 */
using ClickerUtilityLibrary.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using ThreadState = System.Threading.ThreadState;
namespace ClickerUtilityLibrary.Comm
{
    /// <summary>
    /// SerialPort Manager
    /// </summary>
    class SerialPortManager
    {
        #region Singleton

        /// <summary>
        /// Singleton Instance
        /// </summary>
        private static volatile SerialPortManager instance;

        /// <summary>
        /// sync handler of instance
        /// </summary>
        private static object spHandler = new Object();

        /// <summary>
        /// Get instance of SerialPortManager
        /// </summary>
        public static SerialPortManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // creating an instance.
                if (instance == null)
                {
                    lock (spHandler)
                    {
                        if (instance == null)
                        {
                            instance = new SerialPortManager();
                        }
                    }
                }
                return instance;
            }
        }

        #endregion //Singleton

        #region Member

        /// <summary>
        /// List of all availiable port
        /// </summary>
        List<String> mPortList;

        /// <summary>
        /// C# .net Serial Port Class
        /// </summary>
        SerialPort mSerialPort;

        /// <summary>
        /// Guards mReadList between the DataReceived handler's thread and the receive thread; it is
        /// created as a Mutex but only ever used as the target of C# lock statements.
        /// </summary>
        object mReadBufferLock;

        /// <summary>
        /// Byte FIFO with the oldest byte at index 0; bytes leave only from the front, either one
        /// at a time while searching for a marker or in blocks once a packet is finished.
        /// </summary>
        List<byte> mReadList;

        Stopwatch mTimeoutTimer;

        /// <summary>
        /// Stage of the receive thread: Idle searches for the start marker, ParseHeader checks the
        /// header, and ValidateBody checks the whole packet.
        /// </summary>
        PacketReceiveStateMachine mReceiveStateMachine;

        /// <summary>
        /// A single packet object reused for every packet; it is Reset each time a new start marker
        /// is found, and this same object is what gets enqueued.
        /// </summary>
        IPacket mCurrentReceivingPacket;

        Thread mSerialPortReceiveThread;

        /// <summary>
        /// Used as a run flag: Running keeps the receive loop alive, and any other value ends it at
        /// the next loop check.
        /// </summary>
        ThreadState mIsSerialPortReceiveThreadRun;

        /// <summary>
        /// Packet Tool define ring buffer share with all UI
        /// Private field should be set by ConfigRingbuffer(PacketRingBuffer)
        /// </summary>
        PacketRingBuffer mRingBuffer;

        /// <summary>
        /// Protocol used to recognize and validate received packets
        /// </summary>
        IProtocol mCurrentProtocol;

        #endregion //Member

        #region Functions

        /// <summary>
        /// SerialPortManager constructor
        /// </summary>
        public SerialPortManager()
        {
            mPortList = new List<String>();
            mReadList = new List<byte>();
            mIsSerialPortReceiveThreadRun = ThreadState.Stopped;
            mReceiveStateMachine = PacketReceiveStateMachine.Idle;

            // The protocol is fixed to the BootLoaderProtocol singleton, which also creates the
            // packet object whose HeaderSize, Length and RawPacket drive the receive loop.
            mCurrentProtocol = BootLoaderProtocol.Instance;
            mCurrentReceivingPacket = mCurrentProtocol.CreateNewPacket();

            mTimeoutTimer = new Stopwatch();

            mReadBufferLock = new Mutex();
        }

        /// <summary>
        /// We will receive a ring buffer reference from Packet Tool
        /// </summary>
        /// <param name="rb"></param>
        public void ConfigRingbuffer(PacketRingBuffer rb)
        {
            // Stores the reference as given, so any other holder of this buffer sees the packets
            // enqueued here.
            mRingBuffer = rb;
        }

        /// <summary>
        /// Get all availiable port
        /// </summary>
        public List<String> PortList
        {
            get
            {
                // Each read clears the previously returned list before building a new one, so a
                // list a caller got earlier becomes empty.
                if (mPortList != null)
                {
                    mPortList.Clear();
                    mPortList = null;
                }

                mPortList = new List<String>(SerialPort.GetPortNames());
                return mPortList;
            }
        }

        /// <summary>
        /// Initialize specific portname and baudrate, then return true if configured success
        /// </summary>
        /// <param name="portname">target port name</param>
        /// <param name="baudrate">baud rate</param>
        /// <returns>true if port configured success</returns>
        public Boolean InitializeSerialPort(String portname, int baudrate)
        {
            try
            {
                // Contains uses ordinary string equality, so the name must match a current system
                // port name exactly, case included.
                if (!PortList.Contains(portname))
                {
                    return false; //port not existed in Availiable port list
                }

                // Reinitializing closes the old port first; the receive thread is not restarted if
                // its flag is still Running.
                if (mSerialPort != null)
                {
                    mSerialPort.Close();
                    mSerialPort.Dispose();
                    mSerialPort = null;
                }

                mSerialPort = new SerialPort();

                mSerialPort.PortName = portname;
                mSerialPort.BaudRate = baudrate;
                // Configures 8 data bits, no parity, one stop bit, and no flow control.
                mSerialPort.Parity = Parity.None;
                mSerialPort.DataBits = 8;
                mSerialPort.StopBits = StopBits.One;
                mSerialPort.Handshake = Handshake.None;

                mSerialPort.RtsEnable = mSerialPort.DtrEnable = true;
                mSerialPort.Open();

                //SerialPort Receive Event
                mSerialPort.DataReceived += new SerialDataReceivedEventHandler(mSerialPort_DataReceived);

                // Starts the polling thread only if it is not already running, so a second call
                // does not create a second reader.
                StartSerialPortReceiver();
            }
            catch (Exception)
            {

                // Any failure while opening, such as a port already in use, reports false;
                // mSerialPort may then still hold the unopened port.
                return false;
            }
            return mSerialPort.IsOpen;
        }//InitializeSerialPort

        /// <summary>
        /// Close all serial port
        /// </summary>
        public void StopSerialPort(){
            // A port that exists but is already closed is left in the field.
            if (mSerialPort != null && mSerialPort.IsOpen)
            {
                mSerialPort.Close();
                mSerialPort.Dispose();
                mSerialPort = null;
            }
            
            // The flag is cleared before Join so the loop can see it and exit; Join can then wait
            // out a pending 50 ms poll sleep or the initial 1 s sleep.
            mIsSerialPortReceiveThreadRun = ThreadState.Stopped;
            
            if (mSerialPortReceiveThread != null)
            {
                mSerialPortReceiveThread.Join();
                mSerialPortReceiveThread = null;
            }
            
        }//StopSerialPort


        /// <summary>
        /// Read Serail Port Input
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		void mSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
            try
            {
                // Read returns only the bytes currently available, so readLen can be far smaller
                // than the ReadBufferSize-sized scratch array.
                byte[] tempArr = new byte[mSerialPort.ReadBufferSize];
                int readLen = mSerialPort.Read(tempArr, 0, tempArr.Length);

                // Appending under the lock keeps the receive thread from reading the list while it
                // is being extended.
                lock (mReadBufferLock)
                {
                    for (int i = 0; i < readLen; i++)
                    { 
                        mReadList.Add(tempArr[i]); 
                    }
                }
            }
            catch (Exception)
            {

            }
		}//EOM mSerialPort_DataReceived

        /// <summary>
        /// Start the serial port receive thread
        /// </summary>
        private void StartSerialPortReceiver()
        {
            // Does nothing while the flag says Running.
            if (mIsSerialPortReceiveThreadRun != ThreadState.Running)
            {
                mSerialPortReceiveThread = new Thread(SerialPortReceiveThread);
                mSerialPortReceiveThread.IsBackground = true;
                mSerialPortReceiveThread.Priority = ThreadPriority.Normal;
                mIsSerialPortReceiveThreadRun = ThreadState.Running;
                mSerialPortReceiveThread.Start();
            }
        }//StartSerialPortReceiver

        /// <summary>
        /// Returns to Idle and drops bytes from the front of the buffer. On error only the
        /// start-marker bytes are removed, so the next search resumes right after the rejected
        /// marker and can still find a packet starting inside the rejected bytes. On success the
        /// whole packet Length is removed, leaving any following bytes for the next packet.
        /// </summary>
        private void ResetReceivingStateMachine(Boolean isError)
        {
            mTimeoutTimer.Stop();
            mReceiveStateMachine = PacketReceiveStateMachine.Idle;

            lock (mReadBufferLock)
            {
                if (isError)
                {
                    mReadList.RemoveRange(0, mCurrentProtocol.StartOfPacketNumBytes);
                }
                else
                {
                    mReadList.RemoveRange(0, mCurrentReceivingPacket.Length);
                }
            }
            
        }


        /// <summary>
        /// thread function of SerialPortReceiver
        /// </summary>
        private void SerialPortReceiveThread()
        {
            try
            {
                //wait 1s for Port Open
                Thread.Sleep(1000);

                //check per 50ms
                while (mIsSerialPortReceiveThreadRun == ThreadState.Running)
                {
                    try
                    {
                        // Work starts only when more bytes than HeaderSize are buffered; for
                        // example, with HeaderSize 4 at least 5 bytes are needed, and otherwise
                        // the thread sleeps 50 ms.
                        if (mReadList.Count > mCurrentReceivingPacket.HeaderSize)
                        {
                            switch (mReceiveStateMachine)
                            {
                                case PacketReceiveStateMachine.Idle:
                                    // The break inside this do-while exits only the loop, not the
                                    // switch. Each miss drops one byte, so the loop ends either on
                                    // a match or when the buffer is empty.
                                    do
                                    {
                                        int headSignLen = mCurrentProtocol.StartOfPacketNumBytes;
                                        byte[] temp = new byte[headSignLen];
                                        lock (mReadBufferLock)
                                        {
                                            for (int j = 0; j < headSignLen; j++)
                                            {
                                                temp[j] = mReadList[j];
                                            }
                                        }

                                        // For example, with a 2-byte marker and the buffer [x, M1,
                                        // M2, ...], the first pass fails and drops x, and the
                                        // second pass matches M1 M2.
                                        if (mCurrentProtocol.IsStartOfPacket(temp))
                                        {
                                            mReceiveStateMachine = PacketReceiveStateMachine.ParseHeader;
                                            mCurrentReceivingPacket.Reset();
                                            break;
                                        }
                                        else
                                        {
                                            lock (mReadBufferLock)
                                            {
                                                mReadList.RemoveAt(0);
                                            }
                                        }
                                    } while (mReadList.Count > 0);
                                    break;
                                case PacketReceiveStateMachine.ParseHeader:
                                    // Copies the first HeaderSize bytes into
                                    // RawPacket[0..HeaderSize), which is what IsHeaderValid
                                    // inspects.
                                    if (mReadList.Count > mCurrentReceivingPacket.HeaderSize)
                                    {
                                        lock (mReadBufferLock)
                                        {
                                            for (int i = 0; i < mCurrentReceivingPacket.HeaderSize; i++)
                                            {
                                                mCurrentReceivingPacket.RawPacket[i] = mReadList[i];
                                            }
                                        }

                                        // A packet with a bad header is still handed to the ring
                                        // buffer before the marker bytes are discarded; continue
                                        // goes straight to the next loop pass without sleeping.
                                        if (!mCurrentProtocol.IsHeaderValid(mCurrentReceivingPacket))
                                        {
                                            mRingBuffer.EnqueuePacket(mCurrentReceivingPacket);
                                            ResetReceivingStateMachine(true);
                                            continue;
                                        }
                                        else
                                        {
                                            mReceiveStateMachine = PacketReceiveStateMachine.ValidateBody;
                                        }
                                    }
                                    break;
                                case PacketReceiveStateMachine.ValidateBody:
                                    // Waits, without consuming anything, until at least the
                                    // packet's Length bytes are buffered.
                                    if (mReadList.Count >= mCurrentReceivingPacket.Length)
                                    {
                                        lock (mReadBufferLock)
                                        {
                                            // Starts at HeaderSize because the header bytes are
                                            // already in RawPacket from the previous stage.
                                            for (int i = mCurrentReceivingPacket.HeaderSize; i < mCurrentReceivingPacket.Length; i++)
                                            {
                                                mCurrentReceivingPacket.RawPacket[i] = mReadList[i];
                                            }
                                        }

                                        if (!mCurrentProtocol.IsPacketValid(mCurrentReceivingPacket))
                                        {
                                            mRingBuffer.EnqueuePacket(mCurrentReceivingPacket);
                                            ResetReceivingStateMachine(true);
                                            continue;
                                        }
                                        else
                                        {
                                            // A valid packet is enqueued, then exactly Length
                                            // bytes are removed.
                                            mRingBuffer.EnqueuePacket(mCurrentReceivingPacket);
                                            ResetReceivingStateMachine(false);
                                        }
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            Thread.Sleep(50);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }//while true

            }//try
            catch (Exception)
            {
                // An exception escaping the loop, for example during the initial sleep, clears the
                // flag so a later StartSerialPortReceiver call can start a fresh thread.
                mIsSerialPortReceiveThreadRun = ThreadState.Stopped;
            }

        }//SerialPortReceiver

        /// <summary>
        /// Returns null when no port has been configured.
        /// </summary>
        public string GetPortName()
        {
            if(mSerialPort != null)
            {
                return mSerialPort.PortName;
            }
            return null;
        }

        /// <summary>
        /// Returns false when no port has been configured.
        /// </summary>
        public Boolean IsOpen()
        {
            if (mSerialPort != null)
            {
                return mSerialPort.IsOpen;
            }
            return false;
        }

        /// <summary>
        /// Send Message out from mSerialPort object
        /// </summary>
        /// <param name="msg">command in string to send</param>
        public void SerialPortSendString(String msg)
        {
            // WriteLine appends the port's NewLine string after msg.
            mSerialPort.WriteLine(msg);
        }

        /// <summary>
        /// Send byte array out from serial port object
        /// </summary>
        /// <param name="msg">bytes to send</param>
        /// <param name="len">number of bytes to send, -1 for the whole array</param>
        public void SerialPortSendByteArray(byte[] msg, int len)
        {
            // A len of -1 sends the whole array, since Count() on an array equals its Length.
            if (len == -1) len = msg.Count();
            mSerialPort.Write(msg, 0, len);
        }


        #endregion//Functions
    }
}
