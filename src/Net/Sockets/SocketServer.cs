/*
 * A TCP server: Start launches a background thread that opens the listener and loops on accepting
 * sockets. Each accepted socket is wrapped in a SocketClient, added to Pool, and has its close,
 * error, receive and send events forwarded to the server's OnConnClose, OnError, OnReceived and
 * OnSend callbacks. OnAccepted is raised before the client starts receiving. A closing client is
 * removed from Pool by ID. Stop closes every pooled client, stops the listener and aborts the
 * thread. CreateSocketClient wires an outgoing connection with the same callbacks, and QueuePool
 * is a separate queue pruned one entry per call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Talravan.Net.Sockets
{
    /// <summary>
    /// 一个面向连接的Socket服务端
    /// <h2>Socket服务端</h2>
    /// <pre>
    /// public Program()
    /// {
    ///     IPEndPoint ip = new IPEndPoint(IPAddress.Any, 9501);
    ///     SocketServer serv = new SocketServer(ip);
    ///     serv.OnAccepted += new SocketServer.EventOnAccepted(serv_OnAccepted);
    ///     serv.OnError += new SocketServer.EventOnErr(serv_OnError);
    ///     serv.OnReceived += new SocketServer.EventOnReceived(serv_OnReceived);
    ///     serv.OnSend += new SocketServer.EventOnSend(serv_OnSend);
    ///     serv.OnConnClose += new SocketServer.EventOnConnClose(serv_OnConnClose);
    ///     serv.Start();
    /// }
    /// 
    /// void serv_OnConnClose(object send)
    /// {
    ///     Console.WriteLine("DisConnect:" + ((SocketClient)send).socket);
    /// }
    /// 
    /// void serv_OnSend(object send, SocketReceiveEventArgs e)
    /// {
    ///     Console.WriteLine("Send:" + e.SendText);
    /// }
    /// 
    /// void serv_OnReceived(object send, SocketReceiveEventArgs e)
    /// {
    ///     Console.WriteLine("Receive:" + e.ReceiveText);
    ///     ((SocketClient)send).Send("我收到你的信息了,你刚才发的是:\r\n" + e.ReceiveText + "\r\n");
    /// }
    /// 
    /// void serv_OnError(object send, Exception e)
    /// {
    ///     Console.WriteLine("OnError:" + e.Message);
    /// }
    /// 
    /// void serv_OnAccepted(object send)
    /// {
    ///     Console.WriteLine("NewConnect:" + ((SocketClient)send).socket);
    /// }
    /// </pre>
    /// </summary>
    public class SocketServer
    {

        #region CallBack

        /// <summary>
        /// 当有客户端连接成功时触发
        /// </summary>
        public EventOnAccepted OnAccepted;
        /// <summary>
        /// 回调有新客户加入
        /// </summary>
        /// <param name="send">触发事件对象</param>
        public void CallOnAccepted(object send)
        {
            // Handlers run only when at least one is attached; the delegate fields are public, so
            // callers assign or combine handlers directly.
            if (OnAccepted != null)
                OnAccepted(send);
        }

        public delegate void EventOnAccepted(object send);

        /// <summary>
        /// 当向客户端发送成功时触发
        /// </summary>
        public EventOnSend OnSend;
        /// <summary>
        /// 回调有新的发送活动
        /// </summary>
        /// <param name="send">触发事件对象</param>
        /// <param name="e">收发事件</param>
        protected virtual void CallOnSend(object send, SocketReceiveEventArgs e)
        {
            if (OnSend != null)
                OnSend(send, e);
        }
        public delegate void EventOnSend(object send, SocketReceiveEventArgs e);

        /// <summary>
        /// 当从客户端读取到数据时触发
        /// </summary>
        public EventOnReceived OnReceived;
        /// <summary>
        /// 回调有新的接收活动
        /// </summary>
        /// <param name="send">触发事件对象</param>
        /// <param name="e">收发事件</param>
        protected virtual void CallOnReceived(object send, SocketReceiveEventArgs e)
        {
            if (OnReceived != null)
                OnReceived(send, e);
        }
        public delegate void EventOnReceived(object send, SocketReceiveEventArgs e);

        /// <summary>
        /// 当与客户端的连接断开时触发
        /// </summary>
        public EventOnConnClose OnConnClose;
        /// <summary>
        /// 回调有连接被关闭
        /// </summary>
        /// <param name="send">触发事件对象</param>
        protected virtual void CallOnConnClose(object send)
        {
            if (OnConnClose != null)
                OnConnClose(send);
        }
        public delegate void EventOnConnClose(object send);

        /// <summary>
        /// 当发生错误时触发
        /// </summary>
        public EventOnErr OnError;
        /// <summary>
        /// 回调错误
        /// </summary>
        /// <param name="send"></param>
        /// <param name="e"></param>
        protected virtual void CallOnError(object send, Exception e)
        {
            if (OnError != null)
                OnError(send, e);
        }

        public delegate void EventOnErr(object send, Exception e);

        #endregion

        /// <summary>
        /// Serves both as the guard checked by Start and Stop and as the loop condition of the
        /// accept loop in StartTo.
        /// </summary>
        private bool _IsStart; //表示当前Socket服务端是否已经启动
        public bool IsStart { get { return _IsStart; } }

        private object _OtherInfo; //表示当前Socket服务端的附属数据
        public object OtherInfo { get { return _OtherInfo; } set { _OtherInfo = value; } }

        private TcpListener _Listener;
        /// <summary>
        /// The receive buffer size handed to each accepted SocketClient; the single-argument
        /// constructor sets it to 1024.
        /// </summary>
        private int _PackageSize;
        /// <summary>
        /// Guards additions to Pool in the accept loop and the dequeue/re-enqueue step in
        /// ClearInvalidForQueuePool.
        /// </summary>
        public Object LockFlag = new Object();		//单例锁

        private Thread _ListenerThread;
        private SocketClientPool _Pool; //当前的用户组
        /// <summary>
        /// 读取该服务端已经连接的客户组池
        /// </summary>
        public SocketClientPool Pool { get { return _Pool; } }


        public string ID { get { return _ID; } set { _ID = value; } }

        private string _ID;
        private Queue<SocketClient> _QueuePool;
        public Queue<SocketClient> QueuePool { get { return _QueuePool; } }


        public SocketServer(IPEndPoint ipserver)
        {
            _Listener = new TcpListener(ipserver);
            _IsStart = false;
            _Pool = new SocketClientPool();
            _QueuePool = new Queue<SocketClient>();
            _PackageSize = 1024;
        }

        /// <summary>
        /// Unlike the other constructor, _IsStart is not assigned here and keeps its default of
        /// false.
        /// </summary>
        public SocketServer(IPEndPoint ipserver, int PackageSize)
        {
            _Listener = new TcpListener(ipserver);
            _Pool = new SocketClientPool();
            _QueuePool = new Queue<SocketClient>();
            _PackageSize = PackageSize;
        }

        /// <summary>
        /// 监听到新的客户端连接时初始化客户端
        /// </summary>
        /// <param name="ip">IPEndPoint</param>
        /// <returns>客户端对象</returns>
        public SocketClient CreateSocketClient(IPEndPoint ip)
        {
            // Stays null if connecting or wiring fails, so callers must check the result; the
            // exception goes to OnError instead of being thrown.
            SocketClient socketclient = null;
            try
            {
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Connect blocks the calling thread until the connection succeeds or fails.
                sock.Connect(ip);
                // This client gets a fixed buffer size of 1024, independent of the size given to
                // the constructor, and it is not added to Pool.
                socketclient = new SocketClient(sock, 1024, this);

                socketclient.OnClose += new SocketClient.EventOnClose(SocketClientClose);
                socketclient.OnError += new SocketClient.EventOnErr(CallOnError);
                socketclient.OnReceived += new SocketClient.EventOnReceived(CallOnReceived);
                socketclient.OnSend += new SocketClient.EventOnSend(CallOnSend);
                socketclient.ParentServer = this;
                // The speed limit is an int copied at creation, so later changes to the server's
                // field do not reach existing clients.
                socketclient.LimitReceiveSpeed = LimitReceiveSpeed;
                CallOnAccepted(socketclient);
                // Receive is started only after all handlers are attached and OnAccepted has run,
                // so no incoming data can be raised before the callbacks are wired.
                socketclient.Receive();
            }
            catch (Exception ex)
            {
                CallOnError(this, ex);
            }
            return socketclient;
        }

        /// <summary>
        /// 清理队列池中已经失效的Socket
        /// </summary>
        public void ClearInvalidForQueuePool()
        {
            // Only the head of the queue is checked per call. A connected client moves to the
            // tail; one with a null or disconnected socket is dropped. For example, with [A
            // connected, B disconnected], one call gives [B, A] and a second gives [A].
            lock (LockFlag)
            {
                try
                {
                    SocketClient client = QueuePool.Dequeue();
                    if (client.socket == null) return;
                    if (client.socket.Connected) //如果仍然有效，放回队列
                    {
                        QueuePool.Enqueue(client);
                    }
                }
                catch (System.InvalidOperationException)
                {
                    // Dequeue on an empty queue throws InvalidOperationException, which makes the
                    // call a no-op.
                    return;
                }
            }
        }

        public void ClearInvalidForPool()
        {
            // Disconnected clients are closed rather than removed directly. If checking or closing
            // throws, for instance when a client's socket is null, the client is removed from Pool
            // by its ID instead.
            foreach (SocketClient client in Pool.GetSocketClients())
            {
                try
                {
                    if (!client.socket.Connected)
                    {
                        client.Close();
                    }
                }
                catch (Exception)
                {
                    Pool.Remove(client.ID);
                }
            }
        }

        /// <summary>
        /// 启动Socket服务端
        /// </summary>
        public void Start()
        {
            if (_IsStart) throw new Exception("服务已经启动");
            if (!_IsStart)
            {
                _IsStart = true;
                // The pool is emptied before the listener thread runs, so it only holds clients
                // accepted in this run.
                _Pool.Clear();
                // Start returns right after launching the thread. A failure to open the listener
                // is reported through OnError, not thrown to the caller.
                _ListenerThread = new Thread(new ThreadStart(StartTo));
                _ListenerThread.Start();
            }
        }

        /// <summary>
        /// 停止Socket服务端
        /// </summary>
        public void Stop()
        {
            if (!_IsStart) throw new Exception("服务还没有启动");
            if (_IsStart)
            {
                // Cleared before the listener is stopped, so the accept loop exits and the
                // exception that the stop raises in the blocked AcceptSocket call is not reported
                // as an error.
                _IsStart = false;
                foreach (SocketClient item in Pool.GetSocketClients())
                {
                    item.Close();
                }
                _Listener.Stop();
                _ListenerThread.Abort();
                _Pool.Clear();
            }
        }

        private void StartTo()
        {
            try
            {
                // If the endpoint cannot be bound, the error is reported and the thread ends while
                // _IsStart stays true, so a later Start call still throws.
                _Listener.Start();
            }
            catch (Exception ex)
            {
                CallOnError(this, ex);
                return;
            }
            // Each iteration blocks in AcceptSocket until a client connects or the listener is
            // stopped.
            while (_IsStart)
            {
                try
                {
                    SocketClient socketclient = new SocketClient(_Listener.AcceptSocket(), _PackageSize, this);
                    lock (LockFlag)
                    {
                        // Added under LockFlag before any events are wired, so the client is
                        // already in Pool when OnAccepted fires.
                        _Pool.Add(socketclient);
                    }
                    socketclient.OnClose += new SocketClient.EventOnClose(SocketClientClose);
                    socketclient.OnError += new SocketClient.EventOnErr(CallOnError);
                    socketclient.OnReceived += new SocketClient.EventOnReceived(CallOnReceived);
                    socketclient.OnSend += new SocketClient.EventOnSend(CallOnSend);
                    socketclient.ParentServer = this;
                    socketclient.LimitReceiveSpeed = LimitReceiveSpeed;
                    CallOnAccepted(socketclient);
                    socketclient.Receive();
                }
                catch (Exception ex)
                {
                    // Errors that arrive after Stop has cleared _IsStart come from the shutdown
                    // itself and are silently dropped.
                    if (_IsStart)
                    {
                        CallOnError(this, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Handler for each client's OnClose: it removes the client from Pool by ID first, then
        /// raises OnConnClose with the client as sender.
        /// </summary>
        private void SocketClientClose(object send)
        {
            _Pool.Remove(((SocketClient)send).ID);
            CallOnConnClose(send);
        }

        /// <summary>
        /// Copied into each SocketClient when it is accepted or created; -1 is the initial value.
        /// </summary>
        public int LimitReceiveSpeed = -1;

        public int LimitReceiveSpeedForAverage = -1;
    }
}
