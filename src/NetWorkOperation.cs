/*
 * Keeps one shared TCP link to a server through a lazily created instance. ConnectToServer must
 * run first: it closes any earlier link, opens a TcpClient and stores its socket and stream, which
 * SendCmdToServer and ReadCmdFromServer then use for blocking writes and reads. CloseClient and
 * Dispose drop the link, and a later ConnectToServer can open a new one on the same object.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Service.NetWork
{
   public class NetWorkOperation:IDisposable
    {
        private NetworkStream networkStream;

        private Socket socket;
        private static NetWorkOperation instance = null;
        private static object SyncRoot = new Object();

        public static NetWorkOperation Instance
        {
            get
            {
                // The lock makes the null check and creation one step, so concurrent first callers
                // share a single object.
                lock (SyncRoot)
                {
                    if (instance == null)
                        return instance = new NetWorkOperation();
                }
                return instance;
            }
        }

        public TcpClient MyClient { get; set; }

        public bool isConnected = false;

        public List<byte[]> bufferList = new List<byte[]>();

        public NetWorkOperation()
        {
           
        }

        /// <summary>
        /// 建立TCP客户端，连接到服务器
        /// </summary>
        /// <param name="ipAddress">服务器IP地址</param>
        /// <param name="portNum">服务器端口号</param>
        /// <returns></returns>
        public bool ConnectToServer(string ipAddress, int portNum)
        {
            try
            {
                // Releases any earlier link so that reconnecting does not leave the old client
                // open.
                CloseClient();

                MyClient = new TcpClient(ipAddress, portNum);
                // The socket is kept so the send and read methods can Poll it.
                socket = MyClient.Client; //获取套接字，方便后面进行查询
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                networkStream = MyClient.GetStream(); //创建用于发送数据的NetworkStream

                // This runs only after the stream is obtained. A bad address or refused connection
                // goes to the catch and returns false instead of throwing.
                isConnected = true;
            }
            catch (Exception e)
            {
                isConnected = false;
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
            return isConnected;
        }

        /// <summary>
        /// 向服务器发送指定长度的数据缓冲区数据,阻塞式发送
        /// </summary>
        /// <param name="buffer">发送数据缓冲区</param>
        /// <param name="size">有效长度</param>
        public void SendCmdToServer(byte[] buffer, int size)
        {
            // A call before ConnectToServer, or after CloseClient, throws here.
            if (MyClient == null)
            {
                throw new Exception("未与下位机建立连接！");
            }
            // Poll with -1 waits with no timeout until the socket is writable. The first size
            // bytes of buffer are then written.
            if (MyClient != null && socket.Poll(-1, SelectMode.SelectWrite))
            {
                try
                {
                    networkStream.Write(buffer, 0, size);
                }
                catch (Exception error)
                {
                    // A failed write closes the link and sets MyClient to null, so later sends
                    // throw until a reconnect.
                    Dispose();
                    throw error;
                }

            }
        }

        /// <summary>
        /// 接收服务器数据,阻塞式接收
        /// </summary>
        /// <param name="buffer">接收数据缓冲区</param>
        /// <param name="size">有效长度</param>
        /// <returns>已接收的字节数</returns>
        public int ReadCmdFromServer(ref byte[] buffer, int size)
        {
            // The count read is returned: fewer than size when the device closed the link, 0 with
            // no link. Read errors are thrown. The buffer must hold at least size bytes.
            int position = 0;
            // Blocks until data arrives or the peer closes. On close, Read returns 0 and the loop
            // stops.
            if (MyClient != null && socket.Poll(-1, SelectMode.SelectRead))
            {
                // Read may return fewer bytes than asked. For example, size 10 arriving as 4 then
                // 6 takes two passes, with position 4 and then 10.
                while (position < size)
                {
                    int read = networkStream.Read(buffer, position, size - position);
                    if (read <= 0)
                        break;
                    position += read;
                   networkStream.Flush();
                }
            }
            return position;
        }       


        /// <summary>
        /// 关闭客户端
        /// </summary>
        public void CloseClient()
        {
            try
            {
                // Only a live client is closed, and errors during closing are ignored. The socket
                // and stream fields keep their old references until ConnectToServer replaces them.
                if (MyClient != null)
                {
                    networkStream.Close();
                    MyClient.Close();
                    MyClient = null;
                    isConnected = false;
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            CloseClient();
        }
    }
}
