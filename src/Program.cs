/*
 * Drives a remote module over UDP from the console. Each command is a small binary frame sent to
 * the module's AT port, and a send counts as done only when a reply echoes its frame id and
 * command bytes. Main finds the local IPv4 address and opens one socket for commands and one whose
 * incoming data a second thread prints. It then sends a fixed set-up sequence and maps key presses
 * to groups of ATD frames ending in ATAC. A 10 ms timer counts ticks and counts movingTime down,
 * calling WheeleStop when it reaches zero. The frame id counter, the command socket and the static
 * frame arrays are shared by the main thread and the timer thread.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConsoleApplication1
{
    /// <summary>
    /// Owns a System.Threading.Timer that runs TimerHandler01 every 10 ms on a thread-pool thread.
    /// </summary>
    public class ThreadTimer01
    {
        /// <summary>
        /// Keeping the timer in a field keeps it referenced while this object is reachable; a timer
        /// with no reference left can be collected and stop firing.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Due time 0 and period 10 mean the first tick comes at once and then one every 10 ms.
        /// </summary>
        public void Run()
        {
            // TimerCallback デリゲートの作成
            TimerCallback tcb = new TimerCallback(TimerHandler01);

            // Timer オブジェクトの作成
            timer = new Timer(tcb, null, 0, 10);
        }
        /// <summary>
        /// Runs on a thread-pool thread, so it runs alongside the key loop in Main, and a tick that
        /// takes longer than 10 ms can overlap the next one.
        /// </summary>
        public void TimerHandler01(Object o)
        {
            // One count per tick, about 100 per second; being a uint it wraps to 0 after its
            // maximum.
            Program.systim++;
            // movingTime is in milliseconds and each tick takes 10 off: 1000 lasts 100 ticks,
            // about one second, and 30 lasts 3 ticks.
            if (Program.movingTime > 0)
            {
                Program.movingTime -= 10;
                if (Program.movingTime <= 0)
                {
                    // Leaves the value at exactly 0 rather than a negative remainder, e.g. 25 goes
                    // 15, 5, -5 and is then set to 0.
                    Program.movingTime = 0;
                    // The auto-stop sends its commands from the timer thread, while key handling
                    // sends from the main thread over the same socket; both hold atLock to do so.
                    Program.WheeleStop();
                }
            }
        }
    }

    /// <summary>
    /// Holds the shared state and the frame-sending helpers; every member is static.
    /// </summary>
    class Program
    {
        #region 定数
        /// <summary>
        /// Local port bound by udpSerial, whose datagrams the receive thread prints.
        /// </summary>
        private const int SERIAL_PORT = 9750;   //ローカルのPC側VSPポート番号
        /// <summary>
        /// Local port bound by udpAT; the receive thread also compares sender ports with this value
        /// to choose hex output.
        /// </summary>
        private const int ATCMD_PORT = 3054;    //ローカルのPC側ATポート番号
        #endregion

        // AT(プロキシ)コマンド
        // 【注】第1要素はデータサイズは不要

        private static byte[] ATNI = { 0x02,0x00,0x01,0x02,0x4E,0x49  };// データサイズ：0x2, DstModuleID:0x00, ModuleID:0x01, No:0x02, Comand:0x4E 0x49
        /// <summary>
        /// Each frame array is sent as it stands except that byte 2 is overwritten with the next
        /// frame id on every send, and RemoteATWriteQue also sets byte 3 to 0, a change that stays
        /// in the static array. Bytes 4 and 5 are what a reply must echo.
        /// </summary>
        private static byte[] ATDL = { 0x02,0x00,0x01,0x02,0x44,0x4c  };// データサイズ：0x2, DstModuleID:0x00, ModuleID:0x01, No:0x02, Comand:0x44 0x4C
        private static byte[] ATDE = { 0x02,0x00,0x01,0x02,0x44,0x45  };// データサイズ：0x2, DstModuleID:0x00, ModuleID:0x01, No:0x02, Comand:0x44 0x45
        private static byte[] ATAC = { 0x02,0x00,0x01,0x02,0x41,0x43  };// データサイズ：0x2, DstModuleID:0x00, ModuleID:0x01, No:0x02, Comand:0x41 0x43
        private static byte[] ATRO = { 0x02,0x00,0x01,0x02,0x52,0x4f,  3 };
        private static byte[] ATIP0 = { 0x02,0x00,0x01,0x02,0x49,0x50,  0 };
        private static byte[] ATIP1 = { 0x02,0x00,0x01,0x02,0x49,0x50,  1 };
        private static byte[] ATM0 = { 0x02, 0x00, 0x01, 0x02, 0x4D, 0x30 };
        private static byte[] ATM1 = { 0x02, 0x00, 0x01, 0x02, 0x4D, 0x31 };
        private static byte[] ATP05 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x30, 5 };
        private static byte[] ATP04 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x30, 4 };
        private static byte[] ATP02 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x30, 2 };
        private static byte[] ATP15 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x31, 5 };
        private static byte[] ATP14 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x31, 4 };
        private static byte[] ATP12 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x31, 2 };
        private static byte[] ATP25 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x32, 5 };
        private static byte[] ATP24 = { 0x02, 0x00, 0x01, 0x02, 0x50, 0x32, 4 };
        /// <summary>
        /// The ATD arrays come in pairs that differ only in their last byte, 5 or 4; the key
        /// handlers and WheeleStop pick between them by name.
        /// </summary>
        private static byte[] ATD05 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x30, 5 };
        private static byte[] ATD04 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x30, 4 };
        private static byte[] ATD15 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x31, 5 };
        private static byte[] ATD14 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x31, 4 };
        private static byte[] ATD25 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x32, 5 };
        private static byte[] ATD24 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x32, 4 };
        private static byte[] ATD35 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x33, 5 };
        private static byte[] ATD34 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x33, 4 };
        private static byte[] ATD45 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x34, 5 };
        private static byte[] ATD44 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x34, 4 };
        private static byte[] ATD55 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x35, 5 };
        private static byte[] ATD54 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x35, 4 };
        private static byte[] ATD85 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x38, 5 };
        private static byte[] ATD84 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x38, 4 };
        private static byte[] ATD95 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x39, 5 };
        private static byte[] ATD94 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x39, 4 };
        private static byte[] ATBD9600 = { 0x02, 0x00, 0x01, 0x02, 0x42, 0x44, 0x03 };
        private static byte[] ATBD14400 = { 0x02, 0x00, 0x01, 0x02, 0x42, 0x44, 0x38, 0x40 };
        private static byte[] ATBD115200 = { 0x02, 0x00, 0x01, 0x02, 0x42, 0x44, 0x07 };
        private static byte[] ATBD460800 = { 0x02, 0x00, 0x01, 0x02, 0x42, 0x44, 0x07, 0x08, 0x00 };
        private static byte[] ATBD921600 = { 0x02, 0x00, 0x01, 0x02, 0x42, 0x44, 0x0e, 0x10, 0x00 };
        /// <summary>
        /// Frame id written into byte 2 of each frame; it starts at 0xFF and the helpers skip 0, so
        /// ids run 0xFF, 1, 2, ..., 0xFE, 0xFF, 1 and so on.
        /// </summary>
        private static byte CmdSeqNumber = 0xFF;

        /// <summary>
        /// Replaced by the second command-line argument or by the console prompt in Main.
        /// </summary>
        private static int remoteSerialPort = 9750;    // デフォルト相手先のVSP
        /// <summary>
        /// Destination port of every command frame; nothing in Main changes it.
        /// </summary>
        private static int remoteATPort = 3054;        // デフォルト相手先のAT

        /// <summary>
        /// Sends command frames and also receives their replies, which UDPRecive reads by polling;
        /// Main binds it to ATCMD_PORT before the first send.
        /// </summary>
        private static UdpClient udpAT;
        /// <summary>
        /// Held while a group of AT commands goes out, so that the timer thread's auto-stop and the
        /// key handling on the main thread do not share udpAT, the frame id or the arrays at once.
        /// </summary>
        private static readonly object atLock = new object();

        /// <summary>
        /// Set once in Main, from the arguments or the console, before any frame goes out.
        /// </summary>
        private static string remoteHost;   // remotehost モジュールのIPアドレス

        public static uint systim;
        /// <summary>
        /// Milliseconds left before the timer calls WheeleStop, 0 meaning no countdown; key
        /// handling sets it inside atLock while the timer reads and writes it without the lock.
        /// </summary>
        public static int movingTime;
        /// <summary>
        /// Queues ATD04, ATD14, ATD24 and ATD34 and then sends ATAC; results are not checked, so
        /// one failed frame does not stop the later ones. Main also calls it while already holding
        /// atLock, which works because a C# lock can be taken again by the thread that holds it.
        /// </summary>
        public static void WheeleStop()
        {
            lock (atLock)
            {
                // Only a landing place for the reply; UDPRecive replaces it with the received
                // datagram.
                byte[] result = new byte[256];
                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD04, ref result);
                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD14, ref result);
                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD24, ref result);
                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD34, ref result);
                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATAC, ref result);
            }
        }
        /// <summary>
        /// Reads one socket on its own thread and prints every non-empty datagram.
        /// </summary>
        internal class ThreadReciveUDP
        {
            private System.Net.Sockets.UdpClient udp;

            /// <summary>
            /// IsBackground is left false, so this thread keeps the process alive until its loop
            /// ends, which happens when the socket is closed.
            /// </summary>
            public void RcvStart(System.Net.Sockets.UdpClient s)
            {
                //受信したUDPクライアントを保存
                udp = s;
                //受信スレッドを作成して開始
                Thread m_threadReceive = new Thread(new ThreadStart(ReciveThread));
                m_threadReceive.Start();
            }

            /// <summary>
            /// Starts null; Receive fills it with the sender of each datagram.
            /// </summary>
            private void ReciveThread()
            {
                //リモートエンドポイントを作成
                System.Net.IPEndPoint remoteEP = null;

                // Loops until Receive throws, for example when Main closes the socket.
                while (true)
                {
                    try
                    {
                        //リモートエンドポイントを指定して受信
                        byte[] rcvBytes = udp.Receive(ref remoteEP);

                        //受信したデータが長さ0かどうか調べる
                        if (rcvBytes.Length == 0)
                        {
                            continue;
                        }
                        // Datagrams whose source port equals ATCMD_PORT are shown as hex bytes
                        // with the sender; all others are printed as text.
                        if (remoteEP.Port == ATCMD_PORT)
                        {
                            //受信したデータを受信元ポート番号と受信したバイト配列の文字列に変換
                            Console.Write("受信したデータ:");
                            for (int i = 0; i < rcvBytes.Length; i++)
                            {
                                // {0,0:X2} gives two upper-case hex digits per byte, so 10 prints
                                // as 0A.
                                Console.Write(string.Format("{0,0:X2}", rcvBytes[i]) + " ");
                            }
                            Console.WriteLine(" 送信元アドレス:{0}/ポート番号:{1}",
                                remoteEP.Address, remoteEP.Port);
                        }
                        else
                        {
                            // ASCII decoding turns any byte above 0x7F into '?'.
                            string str = System.Text.Encoding.ASCII.GetString(rcvBytes);
                            Console.Write(str);
                        }
                    }
                    catch (Exception)
                    {
                        //受信時に例外が発生した場合は終了
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Order matters: remoteHost must be set and udpAT opened before the first frame, and the
        /// timer starts only after the set-up frames.
        /// </summary>
        static void Main(string[] args)
        {
            //自分自身のホスト名を取得
            string myHostName = Dns.GetHostName();
            Console.WriteLine("HOST名は:{0}です。", myHostName);
            //IPアドレスリストを取得する
            IPAddress[] adrList = Dns.GetHostAddresses(myHostName);
            // Stays null when the host has no IPv4 address, and then Main prints a message and
            // ends without opening a socket.
            IPAddress ipv4Address = null;
            //IPアドレスを列挙する
            foreach (IPAddress address in adrList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    //IPV4アドレスのみ表示
                    ipv4Address = address;
                    // Takes the first IPv4 address in list order; any later ones are ignored.
                    break;
                }
            }
            if( ipv4Address == null )
            {
                Console.WriteLine("有効なIPV4アドレスが有りませんでした。");
            }
            else
            {
                Console.WriteLine("IPアドレスは:{0}です。", ipv4Address);

                // Two arguments give host and remote serial port, one gives the host and keeps the
                // default port, none prompts for both.
                if (args.Length == 2)
                {
                    remoteHost = args[0];
                    // int.Parse throws FormatException on non-numeric text, and nothing here
                    // catches it, so the program ends.
                    remoteSerialPort = int.Parse(args[1]);
                }
                else if (args.Length == 1)
                {
                    remoteHost = args[0];
                }
                else
                {
                    Console.WriteLine("相手先IPV4アドレスを入力してください");
                    remoteHost = Console.ReadLine();
                    Console.WriteLine("相手先ポート番号を入力してください");
                    remoteSerialPort = int.Parse(Console.ReadLine());
                }
                // Binding fixed local ports makes construction throw SocketException if either
                // port is already taken.
                udpAT = new System.Net.Sockets.UdpClient(ATCMD_PORT);             // set localPort
                System.Net.Sockets.UdpClient udpSerial = new System.Net.Sockets.UdpClient(SERIAL_PORT);
                ThreadReciveUDP rcv = new ThreadReciveUDP();
                // The receive thread starts before set-up, so data arriving during set-up is
                // printed too.
                rcv.RcvStart(udpSerial);

                // One reply buffer reused by every send in Main.
                byte[] result = new byte[256];

                //SERIAL_PORT番号を送る
                if (RemoteATWrite(udpAT, remoteHost, remoteATPort, ATDL, ipv4Address.ToString(), ref result) == false)
                {
                    //リソースを解放する
                    udpAT.Close();
                    // Closing udpSerial makes the waiting Receive in the receive thread throw,
                    // which ends that thread so the process can exit.
                    udpSerial.Close();
                    return;
                }
                // Sends SERIAL_PORT as two big-endian bytes, 9750 being 0x2616, so 0x26 then 0x16
                // follow the frame. Unlike the ATDL frame, failures from here on are ignored.
                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATDE, SERIAL_PORT, ref result);
                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATIP0,ref result);
                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATBD9600, ref result);
                // Runs before the timer exists, so no tick can call WheeleStop during set-up.
                WheeleStop();

                //10m秒のシステム時間作成タイマーを開始
                ThreadTimer01 td = new ThreadTimer01();
                td.Run();

                // Polls the console without pausing until X is pressed.
                while(true)
                {
                    if (Console.KeyAvailable)
                    {
                        ConsoleKeyInfo key = Console.ReadKey(true);

                        // The whole switch runs inside atLock, so a tick that reaches WheeleStop
                        // waits until this group is sent; WheeleStop in the default case takes the
                        // same lock again on this thread.
                        lock (atLock)
                        switch (key.Key)
                        {
                            // The four paired-key cases each send two ATD frames ending in 4 and
                            // two ending in 5, then ATAC, and differ in which ones get which. F/8
                            // and B/2 start a 1000 ms countdown, R/6 and L/4 one of 30 ms.
                            case ConsoleKey.D8:
                            case ConsoleKey.F:
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD14, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD34, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD05, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD25, ref result);
                                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATAC, ref result);
                                // A new key restarts the countdown from this value, whatever was
                                // left of the last one.
                                movingTime = 1000;
                                break;
                            case ConsoleKey.D2:
                            case ConsoleKey.B:
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD04, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD24, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD15, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD35, ref result);
                                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATAC, ref result);
                                movingTime = 1000;
                                break;
                            case ConsoleKey.D6:
                            case ConsoleKey.R:
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD14, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD24, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD05, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD35, ref result);
                                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATAC, ref result);
                                movingTime = 30;
                                break;
                            case ConsoleKey.D4:
                            case ConsoleKey.L:
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD04, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD34, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD15, ref result);
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD25, ref result);
                                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATAC, ref result);
                                movingTime = 30;
                                break;
                            // 0 and the period key send one frame and ATAC without touching
                            // movingTime, so a countdown already running still ends in WheeleStop.
                            case ConsoleKey.D0:
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD45, ref result);
                                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATAC, ref result);
                                break;
                            case ConsoleKey.OemPeriod:
                                RemoteATWriteQue(udpAT, remoteHost, remoteATPort, ATD44, ref result);
                                RemoteATWrite(udpAT, remoteHost, remoteATPort, ATAC, ref result);
                                break;
                            // Every other key, X included, sends the WheeleStop frames.
                            default:
                                WheeleStop();
                                break;
                        }
                        // X has already gone through the default case, so its frames are sent once
                        // there and once more after the loop.
                        if (key.Key == ConsoleKey.X)
                        {
                            break;
                        }
                    }
                }
                // Takes atLock itself, so it does not overlap a WheeleStop from the timer thread.
                WheeleStop();
                //リソースを解放する
                udpAT.Close();
                // As on the early return, closing udpSerial ends the receive thread.
                udpSerial.Close();
            }
        }

        /// <summary>
        /// Sends cmd with a fresh frame id and waits up to 1 s for a reply. Returns true once a
        /// reply matches, and false on timeout, on an exception, or after three replies that do not
        /// match.
        /// </summary>
        internal static bool RemoteATWrite(UdpClient udp, string host , int dport, byte[] cmd,ref byte[] result)
        {
            int retry;

            if (CmdSeqNumber == 0) CmdSeqNumber = 1;
            cmd[2] = CmdSeqNumber++;
            // Byte arithmetic wraps: after sending id 0xFF the counter becomes 0, which this line
            // turns into 1.
            if (CmdSeqNumber == 0) CmdSeqNumber = 1;

            // A reply that does not match, such as a late answer to an earlier frame, uses up one
            // try and the same frame with the same id is sent again; a timeout returns false at
            // once without another try.
            for (retry = 3; retry > 0; retry--)
            {
                try
                {
                    //ポート番号を指定して送信
                    udp.Send(cmd, cmd.Length, host, dport);

                    //受信
                    IPEndPoint remoteEP = UDPRecive(udp, ref result,  1000);

                    if (remoteEP == null)return false;
                    // result is now the received datagram, so a reply shorter than 5 bytes makes
                    // these index reads throw, and the catch turns that into false.
                    if( result[0] == 0x82 && 
                        result[2] == cmd[2] &&
                        result[3] == cmd[4] &&
                        result[4] == cmd[5])
                    {
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    Console.Write(e.ToString());
                    return false;
                }
            }
            // retry is still above 0 only when the loop ended by break; a match on the first try
            // leaves it at 3.
            return (retry > 0);
        }
        /// <summary>
        /// Same exchange as RemoteATWrite except that byte 3 of cmd is set to 0 before sending;
        /// every ATD frame goes through here, and each group is followed by ATAC sent through
        /// RemoteATWrite.
        /// </summary>
        internal static bool RemoteATWriteQue(UdpClient udp, string host, int dport, byte[] cmd, ref byte[] result)
        {
            int retry;

            if (CmdSeqNumber == 0) CmdSeqNumber = 1;
            cmd[2] = CmdSeqNumber++;
            if (CmdSeqNumber == 0) CmdSeqNumber = 1;
            // This writes into the static array itself, so the 0 remains for every later send of
            // that array.
            cmd[3] = 0;

            for (retry = 3; retry > 0; retry--)
            {
                try
                {
                    //ポート番号を指定して送信
                    udp.Send(cmd, cmd.Length, host, dport);

                    //受信
                    IPEndPoint remoteEP = UDPRecive(udp, ref result, 1000);

                    if (remoteEP == null) return false;
                    if (result[0] == 0x82 &&
                        result[2] == cmd[2] &&
                        result[3] == cmd[4] &&
                        result[4] == cmd[5])
                    {
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    Console.Write(e.ToString());
                    return false;
                }
            }
            return (retry > 0);
        }
        /// <summary>
        /// Sends a copy of cmd with param appended high byte first. The frame id is written into
        /// cmd before copying, so the copy carries it and cmd[2] still holds it for the reply
        /// check.
        /// </summary>
        internal static bool RemoteATWrite(UdpClient udp, string host, int dport, byte[] cmd, ushort param ,ref byte[] result)
        {
            int retry;
            byte[] buffer = new byte[256];

            if (CmdSeqNumber == 0) CmdSeqNumber = 1;
            cmd[2] = CmdSeqNumber++;
            if (CmdSeqNumber == 0) CmdSeqNumber = 1;

            //リクエストパケット生成
            for (int i = 0; i < cmd.Length; i++)
            {
                buffer[i] = cmd[i];
            }
            // Needs cmd.Length + 2 to be at most 256; the frames defined here are at most 9 bytes.
            buffer[cmd.Length] = (byte)(param >> 8);
            buffer[cmd.Length + 1] = (byte)param;

            for (retry = 3; retry > 0; retry--)
            {
                try
                {
                    //ポート番号を指定して送信
                    udp.Send(buffer, cmd.Length+2, host, dport);

                    //受信
                    IPEndPoint remoteEP = UDPRecive(udp, ref result, 1000);

                    if (remoteEP == null) return false;
                    if (result[0] == 0x82 &&
                        result[2] == cmd[2] &&
                        result[3] == cmd[4] &&
                        result[4] == cmd[5])
                    {
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    Console.Write(e.ToString());
                    return false;
                }
            }
            return (retry > 0);
        }

        /// <summary>
        /// Sends a copy of cmd followed by the ASCII bytes of str; Main uses it to send the local
        /// IPv4 address as text.
        /// </summary>
        internal static bool RemoteATWrite(UdpClient udp, string host, int dport, byte[] cmd, string str, ref byte[] result)
        {
            int       retry;
            int       i;
            byte[] buffer = new byte[256];

            if (CmdSeqNumber == 0) CmdSeqNumber = 1;
            cmd[2] = CmdSeqNumber++;
            if (CmdSeqNumber == 0) CmdSeqNumber = 1;

            //リクエストパケット生成
            for (i = 0; i < cmd.Length; i++)
            {
                buffer[i] = cmd[i];
            }
            // ASCII gives one byte per char, '?' for anything outside it, so byteStr.Length equals
            // str.Length and the loop below stays in range.
            byte[] byteStr = System.Text.Encoding.ASCII.GetBytes(str);
            for( int j = 0; j < str.Length ; j++)
            {
                // i carries on from cmd.Length, so the text follows the frame directly: a 6-byte
                // ATDL and a 12-character string make an 18-byte datagram. cmd.Length + str.Length
                // must not exceed 256, or this write throws outside the try.
                buffer[i] = byteStr[j];
                i++;
            }

            for (retry = 3; retry > 0; retry--)
            {
                try
                {
                    //ポート番号を指定して送信
                    udp.Send(buffer, cmd.Length + str.Length, host, dport);

                    //　受信
                    IPEndPoint remoteEP = UDPRecive(udp, ref result,  1000);

                    if (remoteEP == null) return false;
                    if (result[0] == 0x82 &&
                        result[2] == cmd[2] &&
                        result[3] == cmd[4] &&
                        result[4] == cmd[5])
                    {
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    Console.Write(e.ToString());
                    return false;
                }
            }
            return (retry > 0);
        }
        //受信
        static private System.Net.IPEndPoint UDPRecive( UdpClient udp,ref byte[] data,int timout )
        {
            //リモートエンドポイントを作成
            System.Net.IPEndPoint remoteEP = null;

            // timout is in milliseconds and is checked in 10 ms steps: 1000 gives 100 checks,
            // about 1 s, while a value under 10 gives no check and returns null at once.
            for (timout /= 10; timout > 0; timout--)
            {
                // Available above 0 means a datagram is queued, so the Receive below returns
                // without blocking.
                if (udp.Available > 0)
                {
                    //データを受信
                    data = udp.Receive(ref remoteEP);
                    // The caller's array is replaced by the datagram, sized to the reply; the
                    // sender is not checked, so any datagram reaching this socket is taken as the
                    // reply.
                    return remoteEP;
                }
                Thread.Sleep(10);
            }
            return null;
        }
    }
}
