/*
 * Runs a SocketServer on the loopback address and logs each connection, send, receive, error and
 * close to the console. It also answers every received message by sending its text back to the
 * same client. Main attaches the five handlers, starts the server, waits for Enter and then stops
 * it, and each handler casts the sender object to SocketClient.
 */
using System;
using System.Net;
using Talravan.Net.Sockets;

namespace Talravan.Example
{
    /// <summary>
    /// SocketServer 的用法示例（即 SocketServer 文档注释中的例子）
    /// 用法: mono SocketServerExample.exe [端口]，默认 9501；按回车停止
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // The port comes from the first argument, for example "8080" gives 8080, and is 9501
            // when there are no arguments; int.Parse throws on non-numeric input.
            int port = args.Length > 0 ? int.Parse(args[0]) : 9501;
            // Binding to loopback means only clients on the same machine can connect.
            IPEndPoint ip = new IPEndPoint(IPAddress.Loopback, port);
            SocketServer serv = new SocketServer(ip);
            serv.OnAccepted += new SocketServer.EventOnAccepted(serv_OnAccepted);
            serv.OnError += new SocketServer.EventOnErr(serv_OnError);
            serv.OnReceived += new SocketServer.EventOnReceived(serv_OnReceived);
            serv.OnSend += new SocketServer.EventOnSend(serv_OnSend);
            serv.OnConnClose += new SocketServer.EventOnConnClose(serv_OnConnClose);
            serv.Start();
            Console.WriteLine("Listening on " + ip + ", press Enter to stop");
            // Blocks until Enter is pressed, after which Stop runs.
            Console.ReadLine();
            serv.Stop();
        }

        static void serv_OnConnClose(object send)
        {
            Console.WriteLine("DisConnect:" + ((SocketClient)send).socket);
        }

        static void serv_OnSend(object send, SocketReceiveEventArgs e)
        {
            Console.WriteLine("Send:" + e.SendText);
        }

        /// <summary>
        /// Echoes back through the SocketClient that raised the event, putting a fixed
        /// acknowledgement line before the received text.
        /// </summary>
        static void serv_OnReceived(object send, SocketReceiveEventArgs e)
        {
            Console.WriteLine("Receive:" + e.ReceiveText);
            ((SocketClient)send).Send("我收到你的信息了,你刚才发的是:\r\n" + e.ReceiveText + "\r\n");
        }

        static void serv_OnError(object send, Exception e)
        {
            Console.WriteLine("OnError:" + e.Message);
        }

        static void serv_OnAccepted(object send)
        {
            Console.WriteLine("NewConnect:" + ((SocketClient)send).socket);
        }
    }
}
