/*
 * Wraps a connected TCP socket with an asynchronous receive loop and delegate events for received
 * data, sends, errors and close. Each completed read is copied out of the shared Data buffer.
 * Bytes that start with the DataPackage marker, or that arrive while a partial frame is pending,
 * go to ReceivedPackages. It cuts out whole frames and collects them by group name in _TempData
 * until the last index arrives, then raises OnReceived with the joined payload. Other bytes go
 * straight to OnReceived. The public constructors start receiving at once, the internal one leaves
 * Receive to its caller, and Close nulls the socket and drops partial groups.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace Talravan.Net.Sockets
{
    /// <summary>
    /// Socket客户端
    /// </summary>
    public class SocketClient
    {
        /// <summary>
        /// 实现同步
        /// </summary>
        public object LockFlag = new object();

        /// <summary>
        /// 限制接收速度，单位:k/s 无限制:-1
        /// </summary>
        public int LimitReceiveSpeed = -1;

        #region 事件处理
        /// <summary>
        /// 当发生错误时触发
        /// </summary>
        /// <param name="send">产生事件的SocketClient</param>
        /// <param name="e">事件参数</param>
        public delegate void EventOnErr(object send, Exception e);
        public EventOnErr OnError;

        /// <summary>
        /// Handlers run before the close, while the socket is still set. Only a SocketException
        /// closes the client; other errors leave it open.
        /// </summary>
        protected virtual void CallOnError(Exception e)
        {
            if (OnError != null)
            {
                OnError(this, e);
            }
            if (e is SocketException)
            {
                Close();
            }
        }

        /// <summary>
        /// 当Close方法调用时触发
        /// </summary>
        /// <param name="send">产生事件的SocketClient</param>
        public delegate void EventOnClose(object send);
        public EventOnClose OnClose;

        protected virtual void CallOnClose()
        {
            if (OnClose != null)
            {
                OnClose(this);
            }

        }

        /// <summary>
        /// 当SendBytes方法调用时触发
        /// </summary>
        /// <param name="send">产生事件的SocketClient</param>
        /// <param name="e">事件参数</param>
        public delegate void EventOnSend(object send, SocketReceiveEventArgs e);
        public EventOnSend OnSend;

        protected virtual void CallOnSend(SocketReceiveEventArgs e)
        {
            if (OnSend != null)
            {
                OnSend(this, e);
            }
        }

        /// <summary>
        /// 当接收到数据时，触发
        /// </summary>
        /// <param name="send">产生事件的SocketClient</param>
        /// <param name="e">事件参数</param>
        /// 
        public delegate void EventOnReceived(object send, SocketReceiveEventArgs e);
        public EventOnReceived OnReceived;
        /// <summary>
        /// Maps a group name to the packets received so far for it, in arrival order. An entry is
        /// removed when its last index arrives, and all entries are removed on Close.
        /// </summary>
        private System.Collections.Hashtable _TempData = new System.Collections.Hashtable();
        /// <summary>
        /// 网络流中尚未接收完整的数据包
        /// </summary>
        private byte[] _PackageBytes = new byte[0];
        protected virtual void CallOnReceived(SocketReceiveEventArgs e)
        {
            if (OnReceived != null)
            {
                OnReceived(this, e);
            }
        }
        #endregion

        #region 常规属性
        private Socket _socket;
        /// <summary>
        /// 核心连接
        /// </summary>
        public Socket socket
        {
            get
            {
                return _socket;
            }
        }
        /// <summary>
        /// One buffer of PackageSize bytes is reused by every BeginReceive. That is why each read
        /// is copied out before the next read is posted.
        /// </summary>
        private byte[] _Data;
        /// <summary>
        ///接收数据内存区
        /// </summary>
        public byte[] Data
        {
            get
            {
                return _Data;
            }
        }

        private string _ID;
        /// <summary>
        ///唯一标识
        /// </summary>
        public string ID
        {
            get
            {
                return _ID;
            }
            set
            {
                _ID = value;
            }
        }

        private int _PackageSize;
        /// <summary>
        ///每次接收数据大小
        /// </summary>
        public int PackageSize
        {
            get
            {
                return _PackageSize;
            }
        }
        /// <summary>
        ///所在的服务器
        /// </summary>
        public SocketServer ParentServer=null;


        private Object _OtherInfo = null;
        /// <summary>
        /// 其他信息
        /// </summary>
        public Object OtherInfo
        {
            get {
                return _OtherInfo;
            }
            set {
                _OtherInfo=value;
            }
        }

        #endregion
        #region 构造函数
        /// <summary>
        /// Reads in 1024-byte chunks and posts the first receive before returning. Data that
        /// arrives early goes to whatever handlers are set at that moment.
        /// </summary>
        public SocketClient(Socket socket)
        {
            this._socket = socket;
            _PackageSize = 1024;
            _Data = new byte[_PackageSize];
            _ID = System.Guid.NewGuid().ToString();
            Receive();

        }
        public SocketClient(Socket socket,int PackageSize)
        {
            this._socket = socket;
            _PackageSize = PackageSize;
            _Data = new byte[_PackageSize];
            _ID = System.Guid.NewGuid().ToString();
            Receive();

        }
        /// <summary>
        /// 服务端的客户端：服务端挂好事件后再调用Receive()开始接收
        /// </summary>
        internal SocketClient(Socket socket, int PackageSize, SocketServer ParentServer)
        {
            this._socket = socket;
            _PackageSize = PackageSize;
            _Data = new byte[_PackageSize];
            _ID = System.Guid.NewGuid().ToString();
            this.ParentServer = ParentServer;
        }
        #endregion
        public static SocketClient CreateSocketClient(IPEndPoint ip)
        {
            return CreateSocketClient(ip, 1024);
        }
        public static SocketClient CreateSocketClient(IPEndPoint ip, int PackageSize)
        {
            // Connects synchronously over IPv4 TCP. Socket.Connect throws on failure, so the null
            // return only covers a socket that reports itself not connected afterwards.
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(ip);
            if (sock.Connected)
            {
                return new SocketClient(sock, PackageSize);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Only builds the 12 bytes, three uints in native byte order; nothing here applies them to
        /// a socket.
        /// </summary>
        public static byte[] GetKeepAliveData()
        {
            byte[] inOptionValues = new byte[sizeof(uint) * 3];
            //是否启用Keep-Alive
            BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);

            //多长时间开始第一次探测 
            BitConverter.GetBytes((uint)5000).CopyTo(inOptionValues, sizeof(uint));

            //探测时间间隔 
            BitConverter.GetBytes((uint)1000).CopyTo(inOptionValues, sizeof(uint) * 2);
            return inOptionValues;
        }
        /// <summary>
        /// 从网络中接收数据
        /// </summary>
        public void Receive()
        {
            try
            {
                // Close nulls the socket, so calling Receive after Close does nothing.
                if (_socket == null)
                    return;
                SocketClientReceiveCallBackParm cp = new SocketClientReceiveCallBackParm();
                cp.socketclient = this;
                // The state object carries this client and, through its field initialiser, the
                // time the read was posted, which the speed limit measures from.
                _socket.BeginReceive(_Data, 0, _Data.Length, SocketFlags.None, new AsyncCallback(ReceiveCallBack), cp);
            }
            catch(Exception e)
            {
                CallOnError(e);
            }
        }


        /// <summary>
        /// 当异步从网络中接收数据的回调函数
        /// </summary>
        /// <param name="ar"></param>
        private void ReceiveCallBack(IAsyncResult ar)
        {
            try
            {
                SocketClientReceiveCallBackParm cp = (SocketClientReceiveCallBackParm)ar.AsyncState;
                if (cp == null)
                {
                    return;
                }
                if (cp.socketclient._socket == null)
                {
                    return;
                }
                // EndReceive returns 0 once the peer has closed its side. The client is then
                // closed, and the loop ends because no new read is posted.
                int bytesRead = cp.socketclient._socket.EndReceive(ar);
                if (bytesRead == 0)
                {
                    Close();
                }
                else
                {
                    DateTime start = cp.BenginTime;
                    // Sleeps so that a read takes at least bytesRead / (limit * 1024) seconds from
                    // when it was posted. For example, limit 10 with 5120 bytes needs 0.5 s; if
                    // 0.2 s have passed, it sleeps 300 ms. The sleep blocks this callback, which
                    // delays the next read. An elapsed time of 1000 s or more skips it.
                    if (LimitReceiveSpeed != -1)
                    {
                        double needSeconds = bytesRead / (LimitReceiveSpeed * 1024.0);

                        double alreadySeconds = DateTime.Now.Subtract(start).TotalSeconds;
                        if (alreadySeconds < 1000)
                        {
                            int needsleep = (int)(needSeconds * 1000 - alreadySeconds * 1000);

                            if (needsleep > 0)
                            {
                                System.Threading.Thread.Sleep(needsleep);
                            }
                        }
                    }

                    // Copied because _Data is overwritten by the next receive.
                    byte[] mydata = new byte[bytesRead];
                    for (int i = 0; i < bytesRead; i++)
                    {
                        mydata[i] = cp.socketclient._Data[i];
                    }
                    // While a partial frame is pending, all new bytes take the frame path, so the
                    // rest of a split frame joins its start. Otherwise only a read that begins
                    // with the marker takes it.
                    if (_PackageBytes.Length > 0 || DataPackage.IsPackage(mydata))
                        ReceivedPackages(mydata);
                    else
                        CallOnReceived(new SocketReceiveEventArgs(mydata));
                    // The next read is posted only after the handlers return, so this loop keeps
                    // one read outstanding and handles reads in order. A Close during a handler
                    // nulls the socket and ends the loop here.
                    if (cp != null && cp.socketclient._socket != null)
                    {
                        SocketClientReceiveCallBackParm cp2 = new SocketClientReceiveCallBackParm();
                        cp2.socketclient = cp.socketclient;
                        cp.socketclient._socket.BeginReceive(cp.socketclient._Data, 0, PackageSize, SocketFlags.None, new AsyncCallback(ReceiveCallBack), cp2);
                    }
                }
            }
            catch (Exception e)
            {
                CallOnError(e);
            }
        }



        /// <summary>
        /// 把网络流中的数据接到未完整的数据包后，逐个取出完整的数据包接收
        /// </summary>
        /// <param name="bytes"></param>
        private void ReceivedPackages(byte[] bytes)
        {
            // Appends the new bytes to the pending buffer. It then cuts one whole frame (52 header
            // bytes plus the length at offset 48) for as long as the buffer starts with the marker
            // and holds that many bytes. For example, 1100 buffered bytes with a stored length of
            // 972 yield one 1024-byte frame and keep 76.
            byte[] all = new byte[_PackageBytes.Length + bytes.Length];
            _PackageBytes.CopyTo(all, 0);
            bytes.CopyTo(all, _PackageBytes.Length);
            _PackageBytes = all;
            while (_PackageBytes.Length >= 52 && DataPackage.IsPackage(_PackageBytes) && _PackageBytes.Length >= 52 + BitConverter.ToInt32(_PackageBytes, 48))
            {
                byte[] package = new byte[52 + BitConverter.ToInt32(_PackageBytes, 48)];
                byte[] rest = new byte[_PackageBytes.Length - package.Length];
                Array.Copy(_PackageBytes, package, package.Length);
                Array.Copy(_PackageBytes, package.Length, rest, 0, rest.Length);
                _PackageBytes = rest;
                ReceivedData(package);
            }
            // Leftover bytes of at least four that lack the marker are delivered as plain data and
            // the buffer is emptied. Fewer than four stay pending, because the marker cannot be
            // checked yet.
            if (_PackageBytes.Length >= 4 && !DataPackage.IsPackage(_PackageBytes))
            {
                CallOnReceived(new SocketReceiveEventArgs(_PackageBytes));
                _PackageBytes = new byte[0];
            }
        }

        /// <summary>
        /// 接收数据
        /// </summary>
        /// <param name="bytes"></param>
        private void ReceivedData(byte[] bytes)
        {
            // A frame too short to decode is dropped without an error.
            DataPackage dp = DataPackage.GetDataPackage(bytes);
            if (dp == null)
            {
                return;
            }
            IList<DataPackage> dps=new List<DataPackage>();
            // Packets are joined in arrival order per group, not sorted by DataIndex.
            if(_TempData.Contains(dp.DataGroupName))
            {
                dps=(IList<DataPackage>)_TempData[dp.DataGroupName];
                dps.Add(dp);
                _TempData[dp.DataGroupName]=dps;
            }
            else
            {
                dps.Add(dp);
                _TempData.Add(dp.DataGroupName,dps);
            }
            // Completion is triggered by the packet holding the last index, for example index 2 of
            // count 3. A one-packet group (index 0, count 1) completes at once.
            if (dp.DataIndex + 1 == dp.DataCount)
            {
                MemoryStream dms = new MemoryStream();
                foreach (DataPackage tdp in dps)
                {
                    dms.Write(tdp.Data, 0, tdp.Data.Length);
                }
                dms.Position = 0;
                byte[] dbytes = new byte[dms.Length];
                dms.Read(dbytes, 0, dbytes.Length);
                // The group is removed before the event fires, so a handler sees no leftover entry
                // for it.
                _TempData.Remove(dp.DataGroupName);
                CallOnReceived(new SocketReceiveEventArgs(dbytes));
            }
        }

        /// <summary>
        /// 通过网络发送数据
        /// </summary>
        /// <param name="bytes">发送的数据</param>
        public virtual void SendByte(byte[] bytes)
        {
            // Null or empty data, a closed client or a disconnected socket make the call return
            // silently without raising OnError.
            if (bytes == null || bytes.Length==0)
            {
                return;
            }

            if (_socket == null)
            {
                return;
            }
            try
            {
                if (!_socket.Connected)
                {
                    return;
                }
                if (_socket != null)
                {
                    // OnSend fires before the asynchronous send starts, so it reports bytes handed
                    // to the socket, not bytes confirmed sent.
                    CallOnSend(new SocketReceiveEventArgs(bytes));
                    _socket.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback(SendByteCallBack), this);
                }
                else
                {
                    throw new Exception("this._socket is null");
                }
            }
            catch (Exception e)
            {
                CallOnError(e);
            }
        }

        /// <summary>
        /// 通过网络发送文本(UTF-8)
        /// </summary>
        /// <param name="text">发送的文本</param>
        public virtual void Send(string text)
        {
            // The UTF-8 bytes are sent unframed. The receiver treats them as plain data unless
            // they happen to begin with the DataPackage marker.
            SendByte(System.Text.Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// 用网络发送数据的回调函数
        /// </summary>
        /// <param name="ar"></param>
        protected void SendByteCallBack(IAsyncResult ar)
        {
            try
            {
                // A failed send surfaces as an exception from EndSend and goes to CallOnError,
                // which closes the client on socket errors.
                SocketClient Client = (SocketClient)ar.AsyncState;
                if (Client._socket != null)
                {
                    Client._socket.EndSend(ar);
                }
                else
                {
                    Close();
                }
            }
            catch (Exception e)
            {
                CallOnError(e);
            }

        }

        /// <summary>
        /// 关闭方法，引发OnClose事件
        /// </summary>
        public virtual void Close()
        {
            Close(true);
        }
        /// <summary>
        /// 关闭方法
        /// </summary>
        /// <param name="CallOnClose">是否引发OnClose事件</param>
        public virtual void Close(bool CallOnClose)
        {
            // OnClose is raised before shutdown, while the socket is still set. A later call finds
            // the socket null and skips both the event and the shutdown.
            if (_socket != null)
            {
                if (CallOnClose)
                {
                    this.CallOnClose();
                }
                if (_socket != null)
                {
                    if (_socket.Connected)
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                        System.Threading.Thread.Sleep(10);
                    }
                    if (_socket != null)
                    {
                        _socket.Close();
                    }
                }
                _socket = null;
            }
            // Partial groups are dropped on every call, even when the socket was already null.
            _TempData.Clear();

        }

    }

    /// <summary>
    /// 用于接收数据的回调函数中
    /// </summary>
    public class SocketClientReceiveCallBackParm
    {
        /// <summary>
        /// Set when the state object is created just before BeginReceive, marking the start of the
        /// read for the speed limit.
        /// </summary>
        public DateTime BenginTime=DateTime.Now;
        public SocketClient socketclient = null;

    }

    /// <summary>
    /// SocketClient的EventArgs
    /// </summary>
    public class SocketClientEventArgs : EventArgs
    {
        private SocketClient _Client = null;
        public SocketClientEventArgs()
        {
        }
        public SocketClientEventArgs(SocketClient Client)
        {
            _Client = Client;
        }
        public SocketClient Client
        {
            get
            {
                return _Client;
            }
        }
    }
    /// <summary>
    /// SocketClient接收事件的EventArgs
    /// </summary>
    public class SocketReceiveEventArgs : EventArgs
    {
        private byte[] _Data = null;
        public SocketReceiveEventArgs()
        {
        }
        public SocketReceiveEventArgs(byte[] data)
        {
            _Data = data;
        }
        public byte[] Data
        {
            get
            {
                return _Data;
            }
        }
        /// <summary>
        /// 接收到的文本(UTF-8)
        /// </summary>
        public string ReceiveText
        {
            get
            {
                // Decodes the whole buffer as UTF-8; null data gives null.
                return _Data == null ? null : System.Text.Encoding.UTF8.GetString(_Data);
            }
        }
        /// <summary>
        /// 发送的文本(UTF-8)
        /// </summary>
        public string SendText
        {
            get
            {
                // Uses the same decoding as ReceiveText, because one args type serves both the
                // send and receive events.
                return ReceiveText;
            }
        }
    }
}
