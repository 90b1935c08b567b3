/*
 * Exchanges frames with a remote device over TCP; each frame is a 0x1A start byte, an ASCII
 * payload, two hex CRC digits computed over the payload, and a 0x1B end byte. Auth must run first,
 * because it creates the checksum object and the stream that every other method uses. It then logs
 * in by challenge and response. After OpenChannel succeeds, serial bytes travel as Base64 text
 * behind an "RS" prefix, and Logout closes the channel and the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace VirtualSerialForTellDevices
{

    class TellApiConnection
    {
        private TcpClient tcpConnection;
        private NetworkStream stream;
        private Crc8 crc;
        private string sid = "00000000";
        public int receivedStatus = 0;

        /// <summary>
        /// Counts idle 100 ms polls, not bytes, so 30 allows about 3 seconds of silence before
        /// readMsg gives up.
        /// </summary>
        private int timeout = 30;

        private byte[] buffer = new byte[1024];

        public TellApiConnection()
        {
        }
        
        public string readMsg()
        {
            string result = "";
            int count = 0;
            int n = 0;
            try
            {
                while(count < timeout)
                {
                    // When transmission is switched off elsewhere, the wait ends at once with an
                    // empty message.
                    if (Form1.isTransmitting == false)
                        return "";

                    if (stream.DataAvailable)
                    {
                        // A frame longer than the buffer grows it, so that none of it is lost.
                        if (n == buffer.Length)
                            Array.Resize(ref buffer, buffer.Length * 2);
                        int len = stream.Read(buffer, n, 1);
                        if (len > 0)
                            n++;
                    }
                    else
                    {
                        count++;
                        System.Threading.Thread.Sleep(100);
                    }

                    if (n > 0 && buffer[n-1] == 0x1B)
                        break;
                }

                if (n > 0)
                {
                    // Drops the start byte, the two checksum digits and the end byte. For example,
                    // 1A 'O' 'K' c c 1B gives n = 6 and "OK". The checksum is not compared, and a
                    // frame shorter than four bytes throws, which the catch turns into an empty
                    // result.
                    result = Encoding.ASCII.GetString(buffer, 1, n-4);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        public void writeMsg(string msg)
        {
            crc.reset();
            byte[] data = Encoding.ASCII.GetBytes(msg);
            crc.update(data);
            string checksum = crc.getValStr();

            // Four extra bytes frame the payload. "SROPEN=RS" (9 bytes) becomes 13: data at 1 to
            // 9, checksum digits at 10 and 11, and the end byte at 12.
            int len = data.Length + 4;
            byte[] buf = new byte[len];

            buf[0] = 0x1A;
            buf[len-3] = (byte)checksum[0];
            buf[len-2] = (byte)checksum[1];
            buf[len-1] = 0x1B;
            for(int i = 1;i < len-3;i++)
            {
                buf[i] = data[i-1];
            }
            stream.Write(buf, 0, len);
            stream.Flush();
        }

        public string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Produces 32 uppercase hex digits, the form that Auth feeds into its second hash.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public int Auth(string ip, int port, string deviceId)
        {
            tcpConnection = new TcpClient();
            crc = new Crc8();
            try
            {
                // The connect is bounded to 5 seconds. The method returns -1 on a connect timeout,
                // -2 on any exception, 0 when a step is refused and 1 on a successful login.
                var result = tcpConnection.BeginConnect(ip, port, null, null);
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                if (!success)
                {
                    return -1;
                }
                tcpConnection.EndConnect(result);

                stream = tcpConnection.GetStream();
                stream.ReadTimeout = 100;

                writeMsg("SRID=CLIENT," + sid + ",RemoteSerialClient");
                string result_msg = readMsg();
                if (result_msg.Contains("SRSID="))
                {
                    // Keeps everything after the first '=' as the session id.
                    sid = result_msg.Substring(result_msg.IndexOf("=") + 1);

                    writeMsg("SRDEVID=" + deviceId);
                    result_msg = readMsg();
                    if (result_msg.Contains("SRDEVSEED="))
                    {
                        string seed_str = result_msg.Substring(result_msg.IndexOf("=") + 1);
                        string[] finger_seed = seed_str.Split(new char[] { ',' });
                        if (finger_seed.Length > 1)
                        {
                            // The reply carries two comma-separated fields. The first is hashed
                            // with a fixed prefix, and that hex digest is hashed again with the
                            // second field to form the response.
                            string devPwd = CalculateMD5Hash("FP0:" + finger_seed[0]);
                            writeMsg("SRCAUTH=" + CalculateMD5Hash(devPwd + ":" + finger_seed[1]));
                            result_msg = readMsg();
                            if (result_msg.Contains("SRSTATUS=0"))
                            {
                                // After login, reads wait through about 21 seconds of silence
                                // instead of 3.
                                timeout = 210;
                                return 1;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return -2;
            }
            return 0;
        }

        public bool OpenChannel()
        {
            writeMsg("SROPEN=RS");
            string result_msg = readMsg();
            // Either status counts as an open channel.
            return result_msg.Contains("SRSTATUS=0") || result_msg.Contains("SRSTATUS=301");
        }

        public void CloseChannel()
        {
            writeMsg("SRCLOSE=RS");
            readMsg();
        }

        public int writeSerialData(ConcurrentQueue<byte> queue)
        {
            // The count is taken once, so bytes queued during the loop stay for the next call. The
            // return value is the number of bytes sent.
            int count = queue.Count;
            byte[] data = new byte[count];
            for(int i = 0;i < count;i++)
            {
                queue.TryDequeue(out data[i]);
            }
            string payload = Convert.ToBase64String(data);
            writeMsg("RS" + payload);
            return count;
        }

        public byte[] readSerialData()
        {
            // Stays 0 for RS data or an unrecognised reply, and becomes -1 for an empty read and
            // -2 or -3 for the two listed status replies. Only "RS" messages return bytes;
            // everything else returns null.
            receivedStatus = 0;
            string result_msg = readMsg();
            if (result_msg.Length > 0)
            {
                if (result_msg.Equals("SRSTATUS=304"))
                    receivedStatus = -2;
                else if (result_msg.Equals("SRSTATUS=2"))
                    receivedStatus = -3;
                else if (result_msg.StartsWith("RS"))
                    return Convert.FromBase64String(result_msg.Substring(2));
            }
            else
                receivedStatus = -1;

            return null;
        }

        public void Logout()
        {
            try
            {
                CloseChannel();
                writeMsg("SRDisconnect");
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even if the close messages fail, so the socket and stream are always
                // closed.
                tcpConnection.Close();
                stream.Close();
            }
        }
    }
}
