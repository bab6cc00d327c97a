using DataIO.Logger;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlgoStapl
{
    public class LinuxUtils
    {
        private static DAIOLogger _logger = DAIOLogManager.GetCurrentClassLogger();

        public static readonly string chmodFunc = "chmod";
        public static readonly string syncFunc = "sync";
        static int _bufferSize = 4096;

        /// <summary>
        /// Starts the process and returns after 100 ms without waiting for it to exit or checking
        /// its exit code.
        /// </summary>
        public static void callShellProc(string strProc,string strArgs) {

            using (Process proc = new Process()) {
                proc.StartInfo.FileName = strProc;
                proc.StartInfo.Arguments = strArgs;
                proc.StartInfo.UseShellExecute = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Wire format is "[cmd,args,]"; the encoded command may not exceed the buffer size.
        /// </summary>
        static byte[] FormatCommand(string cmd, string args = null) {  // [cmd_name, DataString, Result_Request]
            string str = args ?? "";

            var bytes = Encoding.ASCII.GetBytes($"[{cmd},{str},]");

            if (bytes.Length > _bufferSize) {
                throw new InvalidOperationException("Command is too long");
            }
            return bytes;
        }
        /// <summary>
        /// Sends RUNSTAPL to the local player service on port 50022 and gathers replies until
        /// "CMDDONE" arrives or the service closes the connection.
        /// </summary>
        public static string RunStaplPlayerCommand(string args) {

            using (MemoryStream ms = new MemoryStream()) {

                TcpClient client = new TcpClient("127.0.0.1", 50022);
                try {
                    NetworkStream strm = client.GetStream();
                    var bytes = FormatCommand("RUNSTAPL", args);
                    strm.Write(bytes, 0, bytes.Length);

                    while (true) {
                        byte[] buf = new byte[_bufferSize];

                        int len = strm.Read(buf, 0, _bufferSize);

                        // A zero-length read means the peer closed the connection without CMDDONE.
                        if (len <= 0) {
                            break;
                        }
                        ms.Write(buf, 0, len);
                        string str = Encoding.ASCII.GetString(ms.ToArray());

                        // CMDDONE may come split across reads; it and anything after it are removed
                        // from the message.
                        if (str.Contains("CMDDONE")) {
                            ms.SetLength(str.IndexOf("CMDDONE"));
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    ms.Seek(0, SeekOrigin.Begin);
               
                }
                finally {
                    client.Close();
                }
                return Encoding.ASCII.GetString(ms.ToArray());

            }
        }      
    }
}
