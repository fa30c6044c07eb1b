/*
 * Connects to the device at the address and port given as the first two arguments, sends the third
 * argument as UTF-8 bytes, and prints only the reply bytes actually read before closing the link.
 */
using System;
using System.Text;

namespace Service.NetWork.Example
{
    /// <summary>
    /// 示例：连接下位机（参数：IP地址 端口号 文本），发送文本并打印收到的应答（至多同样长度）
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            NetWorkOperation device = NetWorkOperation.Instance;
            if (!device.ConnectToServer(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("Could not connect to " + args[0] + ":" + args[1]);
                return 1;
            }

            byte[] cmd = Encoding.UTF8.GetBytes(args[2]);
            // The reply buffer is sized by UTF-8 byte count, not characters, so "é" (two bytes)
            // allows a two-byte reply.
            byte[] reply = new byte[cmd.Length];
            device.SendCmdToServer(cmd, cmd.Length);
            int read = device.ReadCmdFromServer(ref reply, reply.Length);
            Console.WriteLine(Encoding.UTF8.GetString(reply, 0, read));
            device.CloseClient();
            return 0;
        }
    }
}
