using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetworkServerComunication
{
    /// <summary>
    /// <para>Component allowing to listen for TCP connections.</para>
    /// <para>
    /// The connections are asynchronous so it's possible to have multiple 
    /// connections of client simultaneously!
    /// </para>
    /// </summary>
    public class TCPServer : Component
    {

        /// <summary>
        /// MainThread that's serving all the connections do to the TCPServer.
        /// </summary>
        private static Thread MainThread;

        /// <summary>
        /// Hashtable that keeps all the StateObjects and Sockets useful to manage 
        /// the requests to various TCP sockets (synchronized: the callbacks write it 
        /// from several threads; enumerations lock its SyncRoot)
        /// </summary>
        private static Hashtable States = Hashtable.Synchronized(new Hashtable());
 
        
        /// <summary>
        /// Writer object.
        /// </summary>
        private TextWriter writer = Console.Out;
        /// <summary>
        /// 0 lets the operating system pick the port.
        /// </summary>
        private int _Port = 0;
        private bool _CanListen = true;
        private string _ListenAddress = "";

        /// <summary>
        /// the listen address of the server (the ip address)
        /// </summary>
        public string ListenAddress
        {
            get { return _ListenAddress; }
            set { _ListenAddress = value; }
        }

        /// <summary>
        /// the port of the server
        /// </summary>
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        /// <summary>
        /// can listen for connections
        /// </summary>
        public bool CanListen
        {
            get { return _CanListen; }
            set { _CanListen = value; }
        }

        /// <summary>
        /// Tries to start a listen thread
        /// </summary>
        public void Listen()
        { 
            writer.WriteLine(DateTime.Now +" - Listen()");
            writer.Flush();
            _CanListen = true;
            MainThread = new Thread(new ThreadStart(MainOperation));
            MainThread.IsBackground = true;
            MainThread.Start();
        }

        /// <summary>
        /// Stops the server and disconnect all clients.
        /// </summary>
        public void Stop()
        {
            writer.WriteLine(DateTime.Now +" - Stop()");
            writer.Flush();
            // the main thread leaves its loop and closes the listener
            _CanListen = false;
            // Joining the current thread would block forever, for example when Stop is called from
            // an OnError handler raised on the main thread. Join returns once the polling loop
            // sees _CanListen false and closes the listener.
            if (MainThread != null && MainThread != Thread.CurrentThread)
                MainThread.Join();
            // CLOSE ALL SOCKETS
            ArrayList sockets;
            // The values are copied under the lock because closing each socket completes its
            // pending receive. ReadCallback then removes entries from States on other threads
            // while this loop runs.
            lock (States.SyncRoot)
                sockets = new ArrayList(States.Values);
            foreach (Socket s in sockets)
            {
                try
                {
                    s.Shutdown(SocketShutdown.Both);
                    s.Close();
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError(this, ex);
                }
            }
            States.Clear();
        }

        /// <summary>
        /// The main thread operation thats serving the TCPServer. It's create a connection 
        /// for every request.
        /// </summary>
        private void MainOperation()
        {
            Socket l = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            writer.WriteLine(DateTime.Now +" - MainOperation()");
            writer.Flush(); 

            try
            {
                // An empty address listens on all IPv4 interfaces. An unparsable address throws
                // and is reported through OnError.
                IPEndPoint LocalEP = new IPEndPoint(_ListenAddress == "" ? IPAddress.Any : IPAddress.Parse(_ListenAddress), _Port);
                l.Bind(LocalEP);
                // The backlog is 1, so at most one pending connection is queued while no accept is
                // outstanding.
                l.Listen(1);

                while (_CanListen)
                {
                    // thread controller
                    MainThreadController.Reset();

                    writer.WriteLine(DateTime.Now + " - Start BeginAccept.");
                    writer.Flush(); 

                    l.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        l);

                    while (_CanListen)
                    {
                        // The 100 ms timeout lets the loop notice _CanListen turning false, even
                        // when no client connects, within about 100 ms. Only one accept is ever
                        // outstanding.
                        if (MainThreadController.WaitOne(100, true))
                        {
                            // we signaled to cancel and go back.
                            break;
                        }
                    }
                }

                // Closing the listener makes any pending BeginAccept complete, so its EndAccept
                // throws and AcceptCallback returns early.
                l.Close();
            }
            catch (Exception ex)
            {
                l.Close();
                if (OnError != null)
                    OnError(this, ex);
            }
        }

        /// <summary>
        /// Callback event of the AsyncCallback delegate. Raises 
        /// the OnConnect event if the user programmer has 
        /// implemented the event.
        /// </summary>
        /// <param name="ar">Async - Result object to receive data</param>
        private void AcceptCallback(IAsyncResult ar)
        {
            // This signals first, so the main thread posts the next accept even when EndAccept
            // below fails.
            MainThreadController.Set();

            writer.WriteLine(DateTime.Now +" - AcceptCallback()");
            writer.Flush();

            Socket l = (Socket)ar.AsyncState;
            Socket s;             

            try
            {
                s = l.EndAccept(ar);

                writer.WriteLine(DateTime.Now + " - EndAccept");
                writer.Flush();  
            }
            catch (Exception ex)     //this is called when the user closes the form with connections
            {
                writer.WriteLine(DateTime.Now + " - AcceptCallback() - EndAccept exception: "+ex.Message);
                writer.Flush(); 

                return;
            }
 
            if (OnConnect != null)
                OnConnect(this, s.RemoteEndPoint);

            // per l'invio dei dati
            StateObject state = new StateObject();
            state.Socket = s;
            // The endpoint is kept here because OnDisconnect needs it after the socket is closed,
            // when RemoteEndPoint can no longer be read.
            state.EndPoint = (IPEndPoint)s.RemoteEndPoint;
            // States maps each StateObject to its Socket. Entries are removed on disconnect, on
            // receive errors and by Stop.
            States.Add(state, state.Socket); 


            try
            {
                s.BeginReceive(
                    state.Buffer,
                    0,
                    StateObject.BufferSize,
                    SocketFlags.None,
                    new AsyncCallback(ReadCallback),
                    state);

                writer.WriteLine(DateTime.Now +" - AcceptCallback() - BeginReceive");
                writer.Flush(); 
            }
            catch (SocketException ex)
            {
                writer.WriteLine(DateTime.Now +" - AcceptCallback() - Exception: " + ex.Message);
                writer.Flush(); 

                if (States.Contains(state))
                {
                    States.Remove(state);
                }
                s.Close();

                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint); 
            }
             
        }

        /// <param name="ar">The AsyncResult object</param>
        private void ReadCallback(IAsyncResult ar)
        {  
            StateObject state = (StateObject)ar.AsyncState;
            Socket s = state.Socket;

            writer.WriteLine(DateTime.Now + " - ReadCallback()");
            writer.Flush();

            int numBytesRead = 0;

            try
            {
                numBytesRead = s.EndReceive(ar);

                writer.WriteLine(DateTime.Now +" - ReadCallback() - NumBytesRead: " + numBytesRead);
                writer.Flush();
            }
            catch (SocketException ex)      //this is called when the user closes the form with connections
            {
                writer.WriteLine(DateTime.Now +" - ReadCallback() - Exception: " + ex.Message);
                writer.Flush(); 

                if (States.Contains(state))
                {
                    States.Remove(state);
                }
                s.Close();

                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint);

                return;
             }
            catch (ObjectDisposedException ex)
            {
                writer.WriteLine(DateTime.Now +" - ReadCallback() - Exception: " + ex.Message);
                writer.Flush(); 

                if (States.Contains(state))
                {
                    States.Remove(state);
                }

                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint);

                return;
            }
            catch (Exception ex)
            {
                writer.WriteLine(DateTime.Now +" - ReadCallback() - Exception: " + ex.Message);
                writer.Flush(); 

                if (OnError != null)
                    OnError(this, ex);               

                return;
            }
 
            // A read of 0 bytes means the client closed the connection.
            if (numBytesRead > 0)
            {
                // a read may hold the end of one message, whole messages and the start of the next
                int offset = 0;

                while (offset < numBytesRead)
                {
                    writer.WriteLine(DateTime.Now+" - ReadCallback() - TransferSize: "+state.TransferSize);
                    writer.Flush(); 

                    // A read may hold the end of one message, whole messages and the start of the
                    // next, so state.TransferSize and state.ms carry a partial header or body over
                    // to the next callback. TransferSize 0 means the next bytes belong to the
                    // 4-byte length header.
                    if (state.TransferSize == 0)
                    {
                        //part of the data is the number of bytes in the first 4 bytes of the message,
                        //kept in the MemoryStream until all 4 have been read
                        int sizeBytes = (int)Math.Min(4 - state.ms.Length, numBytesRead - offset);
                        state.ms.Write(state.Buffer, offset, sizeBytes);
                        offset += sizeBytes;

                        if (state.ms.Length < 4)
                            break;

                        //get the number of bytes needed for the transmission
                        state.TransferSize = BitConverter.ToUInt32(state.ms.ToArray(), 0);
                        state.ms = new MemoryStream();

                        writer.WriteLine(DateTime.Now +" - ReadCallback() - TransferSize: " + state.TransferSize);
                        writer.WriteLine(DateTime.Now+" - ReadCallback() - StateBufferLen: "+state.Buffer.Length+"  StateBuffer: "+ state.Buffer);
                        writer.Flush(); 

                    }

                    // This takes only what the current message still needs, so any bytes after it
                    // stay in Buffer for the next pass of the loop. Example: TransferSize 10, 6
                    // bytes already in ms, 9 bytes left in the read gives 4 here and leaves 5 for
                    // the next header.
                    int dataBytes = (int)Math.Min(state.TransferSize - state.ms.Length, numBytesRead - offset);
                    state.ms.Write(state.Buffer, offset, dataBytes);
                    offset += dataBytes;

                    writer.WriteLine(DateTime.Now +" - ReadCallback() - MemoryStream: " + state.ms.Length);
                    writer.Flush(); 

                    if (state.ms.Length >= state.TransferSize)
                    {
                        if (this.OnDataReceived != null)
                            this.OnDataReceived(this, state.ms.ToArray(), state);

                        // A new stream is used for each message because the array handed to
                        // OnDataReceived was copied by ToArray.
                        state.ms.Close();
                        state.ms = new MemoryStream();
                        // Resetting to 0 makes the next pass of the loop read a new header.
                        state.TransferSize = 0;

                        writer.WriteLine(DateTime.Now +" - ReadCallback() - Send Event OnDataReceived. ");
                        writer.Flush(); 
                    }
                }

                // BeginReceive below still fills at most StateObject.BufferSize bytes of this
                // array.
                state.Buffer = new Byte[1024];

                try
                {
                    s.BeginReceive(
                        state.Buffer,
                        0,
                        StateObject.BufferSize,
                        SocketFlags.None,
                        new AsyncCallback(ReadCallback),
                        state);

                    writer.WriteLine(DateTime.Now +" - ReadCallback() - BeginReceive again. ");
                    writer.Flush(); 
                }
                catch (Exception ex)
                {
                    writer.WriteLine(DateTime.Now +" - ReadCallback() - Error starting BeginReceive again. ");
                    writer.Flush(); 
                    if (OnError != null)
                        OnError(this, ex); 
                }

            }
            else
            {
                if (States.Contains(state))
                {
                    States.Remove(state);
                }
                s.Close();

                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint);
            }

        }

        /// <summary>
        /// Sends the message through the networkstream to the 
        /// connected TCP Client in a asynchronous mode.  
        /// </summary>
        /// <param name="Handler">Socket object to send data.</param>
        /// <param name="Data">Byte array containing data to send</param>
        public void Send(Socket Handler, byte[] Data)
        {
            // Every message has a 4-byte length header, in BitConverter byte order, followed by
            // the payload. Example: 5 data bytes become a 9-byte packet whose first 4 bytes hold
            // 5. A null Data throws here.
            byte[] transferSize = BitConverter.GetBytes((UInt32)Data.Length);
            byte[] bytesToSend = new byte[Data.Length + 4];
            
            Array.Copy(Data, 0, bytesToSend, 4, Data.Length);
            Array.Copy(transferSize, 0, bytesToSend, 0, 4);

            Handler.BeginSend(
                bytesToSend,
                0,
                bytesToSend.Length,
                SocketFlags.None,
                new AsyncCallback(SendCallback),
                Handler);

            writer.WriteLine(DateTime.Now +" - Send() ");
            writer.Flush();

        }

        /// <summary>
        /// Sends the message through the networkstream to the 
        /// connected TCP Client in a asynchronous mode.  
        /// </summary>
        /// <param handlerSocket="StateObject">Socket object to send data.</param>
        /// <param Data="string">String object containing data to send</param>
        public void Send(StateObject clientSate, string Data)
        {
            byte[] bytesToSend = Encoding.UTF8.GetBytes(Data);

            // The Hashtable indexer returns null for a state that was already removed, for example
            // after its client disconnected.
            Send((Socket)States[clientSate], bytesToSend);
        }

        /// <summary>
        /// Send a array of bytes.
        /// </summary> 
        public void Broadcast(byte[] Data)
        {
            // Unlike Send, a null Data sends nothing.
            if (Data == null) return;

            byte[] transferSize = BitConverter.GetBytes((UInt32)Data.Length);
            byte[] bytesToSend = new byte[Data.Length + 4];
            
            Array.Copy(Data, 0, bytesToSend, 4, Data.Length);
            Array.Copy(transferSize, 0, bytesToSend, 0, 4);

            // The lock keeps callbacks from adding or removing clients while the values are being
            // enumerated. The same packet array is shared by all sends.
            lock (States.SyncRoot)
            {
                foreach (Socket s in States.Values)
                {
                    s.BeginSend(
                            bytesToSend,
                            0,
                            bytesToSend.Length,
                            SocketFlags.None,
                            new AsyncCallback(SendCallback),
                            s);
                }
            }
        }

        /// <summary>
        /// Send the string.
        /// </summary>
        public void Broadcast(string Data)
        {
            byte[] bytesToSend = Encoding.UTF8.GetBytes(Data);
            byte[] transferSize = BitConverter.GetBytes((UInt32)bytesToSend.Length);
            byte[] bytesToSendWithDataLength = new byte[bytesToSend.Length + 4];

            Array.Copy(bytesToSend, 0, bytesToSendWithDataLength, 4, bytesToSend.Length);
            Array.Copy(transferSize, 0, bytesToSendWithDataLength, 0, 4);

            lock (States.SyncRoot)
            {
                foreach (Socket s in States.Values)
                {
                    s.BeginSend(
                            bytesToSendWithDataLength,
                            0,
                            bytesToSendWithDataLength.Length,
                            SocketFlags.None,
                            new AsyncCallback(SendCallback),
                            s);
                }
            }
        }

        /// <summary>
        /// Callback event for the asynchronous sending steps,
        /// raises the OnDataSent event with the number of bytes sent.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            writer.WriteLine(DateTime.Now +" - SendCallback() ");
            writer.Flush(); 
             
            try
            {
                Socket s = (Socket)ar.AsyncState;
                int bytesSent = s.EndSend(ar);

                if (OnDataSent != null)
                    OnDataSent(this, bytesSent);
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex); 
            }            
        }

        #region [Helper Class]

        /// <summary>
        /// State Object used to communicate with a Socket. Also used like 
        /// an helper class because it carries a MemoryStream and a TransferSize 
        /// to pass data along the Callback methods.
        /// </summary>
        public class StateObject
        {
            /// <summary>
            /// EndPoint Informations about connected client
            /// </summary>
            public IPEndPoint EndPoint;

            /// <summary>
            /// The Socket object for the connected client
            /// </summary>
            public Socket Socket = null;

            /// <summary>
            /// The size of the receiving data.
            /// </summary>
            public uint TransferSize = 0;

            /// <summary>
            /// The Buffer size for the transferring.
            /// </summary>
            public const int BufferSize = 100;

            /// <summary>
            /// Byte buffer that transfer the data
            /// </summary>
            public byte[] Buffer = new byte[BufferSize];

            /// <summary>
            /// The MemoryStream object writed with transfering data.
            /// </summary>
            public MemoryStream ms = new MemoryStream();
        }
        #endregion

        #region [Events & Args]

        /// <summary>
        /// Listener available errors for the TCP client.
        /// </summary>
        public delegate void OnErrorDelegate(object Sender, Exception Exception);

        /// <summary>
        /// Callback delegate for the BeginSend Method, raised when the 
        /// data are sent.
        /// </summary>
        public delegate void OnDataSentDelegate(object Sender, int NumBytesSent);

        /// <summary>
        /// Callback delegate for the BeginReceive Method, raised when the 
        /// data receiving is concluded.
        /// </summary>
        public delegate void OnDataReceivedDelegate(object Sender, byte[] Data, StateObject clientSocket);
        
        /// <summary>
        /// Callback delegate for the BeginAccept Method, raised when a 
        /// client connects.
        /// </summary>
        public delegate void OnConnectDelegate(object Sender, EndPoint Client);

        /// <summary>
        /// Callback delegate for the OnDisconnect event, raised when a 
        /// client disconnects.
        /// </summary>
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint Client);

        #endregion

        #region [Events Handle]

        /// <summary>
        /// Event fired when a TCPClient connects to the server
        /// </summary>
        public event OnConnectDelegate OnConnect;

        /// <summary>
        /// Event fired when a TCPClient disconnects to the server
        /// </summary>
        public event OnDisconnectDelegate OnDisconnect;

        /// <summary>
        ///  Event fired when recering a transfer from the server over the ethernet.
        /// </summary>
        public event OnDataReceivedDelegate OnDataReceived;

        /// <summary>
        ///  Event fired when sending a transfer from the server over the ethernet.
        /// </summary>
        public event OnDataSentDelegate OnDataSent;

        /// <summary>
        /// Event fired when an error occurr somewhere...
        /// </summary>
        public event OnErrorDelegate OnError;
        #endregion

        /// <summary>
        /// A manual reset event that is signalled when a client connection 
        /// has been accepted.
        /// </summary>
        public static ManualResetEvent MainThreadController =
            new ManualResetEvent(false);
    }
}
