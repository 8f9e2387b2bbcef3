/*
 * Runs a tray-only Windows process that serves a local JSON HTTP API and forwards card payments,
 * cash receipts and stop requests to a native payment module. Main reads the gateway's listening
 * port from netstat, starts the listener on a background thread, opens the module with that port,
 * and then runs a message loop with no form. Each request runs on a thread-pool thread and is
 * routed by path to a handler that sends a 0x1C-separated packet to the module and reads the
 * result fields back by position. GW_PORT and isConnected are set at startup and read by the
 * request threads.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

namespace PaymentBridge
{
    public class Program
    {
        // AllthatpayClient paths
        private const string DLL_PATH = @"C:\Program Files (x86)\AllthatpayClient\AllthatModule.dll";
        /// <summary>
        /// Second native library; only its two stop entry points are imported from it.
        /// </summary>
        private const string POS_DLL_PATH = @"C:\Program Files (x86)\AllthatpayClient\PosToCatReq.dll";

        // GW port (dynamic - found from netstat)
        private static string GW_PORT = "49884";

        // Settings
        private static string BIZ_NO = "0000000000";
        /// <summary>
        /// BIZ_NO and EDI_TYPE are passed unchanged to the module's open call in ConnectDLL.
        /// </summary>
        private static string EDI_TYPE = "P01";
        /// <summary>
        /// Used both for the two listener prefixes and in the tray status text, so changing it
        /// moves the API and its displayed port together.
        /// </summary>
        private static int HTTP_PORT = 7779;

        // HTTP Server
        private static HttpListener listener;

        // State
        private static bool isConnected = false;

        // Tray
        private static NotifyIcon trayIcon;

        // JSON serializer
        private static JavaScriptSerializer json = new JavaScriptSerializer();

        // DLL Import
        [DllImport(DLL_PATH, EntryPoint = "AllThatPayOpenModule", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AllThatPayOpenModule(string gwIp, string gwPort, string atpIp, string atpPort, string bizNo, string ediType, int optFlag);

        [DllImport(DLL_PATH, EntryPoint = "AllThatPayCloseModule", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int AllThatPayCloseModule();

        /// <summary>
        /// Declared without CharSet and taking a byte array, so the caller controls the text
        /// encoding; ProcessCard and ProcessCashReceipt pass EUC-KR bytes with the encoded byte
        /// length.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "AllThatPayCatReqMC", CallingConvention = CallingConvention.StdCall)]
        public static extern int AllThatPayCatReqMC(int iCmd, byte[] pInBuf, int iInLength);

        /// <summary>
        /// Returns a pointer to a native ANSI string for one result field; it is read only through
        /// GetRetData, which turns a null pointer or any exception into an empty string.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "AllThatPayRetData", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr AllThatPayRetData(int iPosition);

        [DllImport(POS_DLL_PATH, EntryPoint = "ReqStop", CallingConvention = CallingConvention.StdCall)]
        public static extern int ReqStop();

        /// <summary>
        /// ProcessStop passes the loopback address and the GW_PORT found at startup.
        /// </summary>
        [DllImport(POS_DLL_PATH, EntryPoint = "ReqStop_TCP", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int ReqStop_TCP(string gwIp, string gwPort);

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();

            // Setup tray icon
            trayIcon = new NotifyIcon();
            trayIcon.Text = "Payment Bridge";

            // Load icon from same folder as EXE
            string iconPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "shc.ico");
            // Falls back to the stock application icon when shc.ico is not next to the executable,
            // so the tray icon always has an image.
            if (File.Exists(iconPath))
                trayIcon.Icon = new System.Drawing.Icon(iconPath);
            else
                trayIcon.Icon = System.Drawing.SystemIcons.Application;

            trayIcon.Visible = true;

            // Context menu
            var menu = new ContextMenu();
            // Item 0 is the status line that UpdateStatus rewrites by index, so it must stay first
            // in the menu.
            menu.MenuItems.Add(new MenuItem("상태: 시작 중..."));
            menu.MenuItems.Add(new MenuItem("-"));
            var exitItem = new MenuItem("종료");
            // Cleanup runs before Application.Exit, so the module is closed, the listener stopped
            // and the icon hidden before the message loop ends.
            exitItem.Click += (s, e) => { Cleanup(); Application.Exit(); };
            menu.MenuItems.Add(exitItem);
            trayIcon.ContextMenu = menu;

            // Find GW port and start HTTP server
            FindGWPort();

            // FindGWPort has already run at this point, so both the status endpoint and ConnectDLL
            // see the detected port rather than the default.
            var httpThread = new Thread(StartHttpServer);
            // A background thread, so the blocking GetContext loop does not keep the process alive
            // after Application.Exit.
            httpThread.IsBackground = true;
            httpThread.Start();

            // Connect DLL
            ConnectDLL();

            // Run with no form keeps the message loop, and with it the tray menu, alive until the
            // exit item calls Application.Exit.
            Application.Run();
        }

        // ==================== GW PORT DETECTION ====================

        static void FindGWPort()
        {
            try
            {
                var psi = new ProcessStartInfo("netstat", "-ano");
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                var proc = Process.Start(psi);
                string output = proc.StandardOutput.ReadToEnd();

                foreach (var p in Process.GetProcessesByName("AllthatpayClient"))
                {
                    string[] lines = output.Split('\n');
                    foreach (string line in lines)
                    {
                        // Trim also removes the carriage return left after splitting on '\n', so
                        // the EndsWith check on the process Id can match.
                        if (line.Contains("LISTENING") && line.Trim().EndsWith(" " + p.Id))
                        {
                            string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2)
                            {
                                string addr = parts[1];
                                if (addr.Contains(":"))
                                {
                                    GW_PORT = addr.Split(':')[1];
                                    Log("GW Port found: " + GW_PORT);
                                    // The break only leaves the line loop, so with several client
                                    // processes the last one matched sets the port.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("FindGWPort error: " + ex.Message);
            }
        }

        // ==================== DLL CONNECTION ====================

        static void ConnectDLL()
        {
            // The module reports success with 1; any other value leaves isConnected false. The two
            // empty strings fill the address and port parameters that follow the gateway's.
            try
            {
                int result = AllThatPayOpenModule("127.0.0.1", GW_PORT, "", "", BIZ_NO, EDI_TYPE, 0);
                isConnected = (result == 1);
                UpdateStatus();
                Log("DLL Connect: " + (isConnected ? "OK" : "FAIL"));
            }
            catch (Exception ex)
            {
                Log("ConnectDLL error: " + ex.Message);
                // UpdateStatus is not reached on this path, so the tray keeps its startup status
                // text.
                isConnected = false;
            }
        }

        /// <summary>
        /// Rewrites menu item 0 and the tooltip from isConnected; ConnectDLL calls it on the UI
        /// thread before the message loop starts.
        /// </summary>
        static void UpdateStatus()
        {
            if (trayIcon.ContextMenu != null && trayIcon.ContextMenu.MenuItems.Count > 0)
            {
                string status = isConnected ? "연결됨 ✓" : "연결 안됨 ✗";
                trayIcon.ContextMenu.MenuItems[0].Text = "상태: " + status + " (port:" + HTTP_PORT + ")";
                trayIcon.Text = "Payment Bridge - " + status;
            }
        }

        // ==================== HTTP SERVER ====================

        static void StartHttpServer()
        {
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add("http://localhost:" + HTTP_PORT + "/");
                listener.Prefixes.Add("http://127.0.0.1:" + HTTP_PORT + "/");
                listener.Start();
                Log("HTTP Server started on port " + HTTP_PORT);

                while (true)
                {
                    var context = listener.GetContext();
                    // Each context goes to the thread pool so a slow payment call does not block
                    // accepting further requests, such as a stop.
                    ThreadPool.QueueUserWorkItem(HandleRequest, context);
                }
            }
            catch (Exception ex)
            {
                Log("HTTP Server error: " + ex.Message);
            }
        }

        static void HandleRequest(object state)
        {
            var context = (HttpListenerContext)state;
            var request = context.Request;
            var response = context.Response;
            string responseText = "";

            try
            {
                // Lowercasing makes route matching case-insensitive; the query string is not part
                // of AbsolutePath.
                string path = request.Url.AbsolutePath.ToLower();
                Uri origin;

                if (request.Headers["Origin"] != null && !(Uri.TryCreate(request.Headers["Origin"], UriKind.Absolute, out origin) && origin.IsLoopback))
                {
                    responseText = json.Serialize(new { success = false, message = "Origin not allowed" });
                }
                else if (path == "/api/status")
                {
                    // Answers for any HTTP method and reports the last connect result, not a live
                    // check.
                    responseText = json.Serialize(new
                    {
                        success = true,
                        connected = isConnected,
                        gwPort = GW_PORT
                    });
                }
                else if (path == "/api/card/approve" && request.HttpMethod == "POST")
                {
                    string body = ReadBody(request);
                    var data = json.Deserialize<dynamic>(body);
                    // Approve and cancel share ProcessCard and differ only in the command code
                    // placed first in the packet.
                    responseText = ProcessCard("D1", data);
                }
                else if (path == "/api/card/cancel" && request.HttpMethod == "POST")
                {
                    string body = ReadBody(request);
                    var data = json.Deserialize<dynamic>(body);
                    responseText = ProcessCard("D2", data);
                }
                else if (path == "/api/card/stop" && request.HttpMethod == "POST")
                {
                    responseText = ProcessStop();
                }
                else if (path == "/api/cash/receipt" && request.HttpMethod == "POST")
                {
                    string body = ReadBody(request);
                    var data = json.Deserialize<dynamic>(body);
                    responseText = ProcessCashReceipt("B1", data);
                }
                else if (path == "/api/cash/cancel" && request.HttpMethod == "POST")
                {
                    string body = ReadBody(request);
                    var data = json.Deserialize<dynamic>(body);
                    responseText = ProcessCashReceipt("B2", data);
                }
                else
                {
                    // Also reached by the payment paths when the method is not POST.
                    responseText = json.Serialize(new { success = false, message = "Unknown endpoint" });
                }
            }
            catch (Exception ex)
            {
                // Any failure in routing or in a handler, including malformed JSON, becomes a
                // success=false body; the HTTP status stays at its default.
                responseText = json.Serialize(new { success = false, message = ex.Message });
            }

            // The body is always UTF-8 JSON with an exact Content-Length; if writing fails, the
            // connection is aborted instead of closed.
            byte[] buffer = Encoding.UTF8.GetBytes(responseText);
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            try
            {
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
            catch { response.Abort(); }
        }

        static string ReadBody(HttpListenerRequest request)
        {
            // Decodes with the encoding the request declares; disposing the reader also closes the
            // request input stream.
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        // ==================== CARD PROCESSING ====================

        [MethodImpl(MethodImplOptions.Synchronized)]
        static string ProcessCard(string cmd, dynamic data)
        {
            // Synchronized on the type, so this method and ProcessCashReceipt never call the
            // module at the same time. A missing or unparsable amount or tax stays 0, and
            // installment defaults to "00".
            int amount = 0, tax = 0;
            string installment = "00";

            try { amount = Convert.ToInt32(data["amount"]); } catch { }
            try { tax = Convert.ToInt32(data["tax"]); } catch { }
            try { installment = (string)(data["installment"] ?? "00"); } catch { }

            char sep = (char)0x1C;
            // Example: D1 with installment 00, amount 10000 and tax 909 gives D1, 00, 0, 10000 and
            // 909 joined by 0x1C, followed by seven more 0x1C characters that leave the trailing
            // fields empty.
            string packet = cmd + sep + installment + sep + "0" + sep + amount + sep + tax + sep + sep + sep + sep + sep + sep + sep;

            // The module takes EUC-KR bytes, so the length passed is that of the encoded array,
            // not of the string.
            byte[] packetBytes = Encoding.GetEncoding("euc-kr").GetBytes(packet);
            int result = AllThatPayCatReqMC(3, packetBytes, packetBytes.Length);

            // Result fields are read only after a nonzero return; success then depends on response
            // code 0000 alone.
            if (result != 0)
            {
                Thread.Sleep(500);
                string respCode = GetRetData(2);
                string approvalNo = GetRetData(3);
                string signReq = GetRetData(4);
                string cardCompanyName = GetRetData(5);
                string issuerName = GetRetData(6);
                string sign = GetRetData(7);
                string changedYn = GetRetData(8);
                string empNo = GetRetData(9);
                string hwByte = GetRetData(10);

                bool success = (respCode == "0000");

                // cardName and issuerName both carry the value read from position 6.
                return json.Serialize(new
                {
                    success = success,
                    responseCode = respCode,
                    approvalNo = approvalNo,
                    cardName = issuerName,
                    issuerName = issuerName,
                    empNo = empNo,
                    hwByte = hwByte,
                    signReq = signReq,
                    cardCompanyName = cardCompanyName,
                    changedYn = changedYn,
                    sign = sign,
                    processType = cmd
                });
            }

            return json.Serialize(new { success = false, message = "DLL returned 0", processType = cmd });
        }

        // ==================== CASH RECEIPT ====================

        [MethodImpl(MethodImplOptions.Synchronized)]
        static string ProcessCashReceipt(string cmd, dynamic data)
        {
            // Uses the same locking and zero defaults as ProcessCard; phone defaults to empty and
            // traderType to "00".
            int amount = 0, tax = 0;
            string phone = "";
            string traderType = "00";

            try { amount = Convert.ToInt32(data["amount"]); } catch { }
            try { tax = Convert.ToInt32(data["tax"]); } catch { }
            try { phone = (string)(data["phone"] ?? ""); } catch { }
            try { traderType = (string)(data["traderType"] ?? "00"); } catch { }

            // With a tax key present, supply is amount minus tax, even if tax failed to parse and
            // stayed 0. Without it, supply is amount divided by 1.1 and rounded down. For example,
            // amount 10000 gives supply 9090 and taxAmt 910, and amount 11000 gives 10000 and
            // 1000.
            int supply = data.ContainsKey("tax") ? amount - tax : (int)Math.Floor(amount / 1.1m);
            int taxAmt = amount - supply;

            char sep = (char)0x1C;
            // The field order is command, traderType, supply, taxAmt, two empty fields and phone,
            // followed by four trailing separators.
            string packet = cmd + sep + traderType + sep + supply + sep + taxAmt + sep + sep + sep + phone + sep + sep + sep + sep;

            byte[] packetBytes = Encoding.GetEncoding("euc-kr").GetBytes(packet);
            int result = AllThatPayCatReqMC(4, packetBytes, packetBytes.Length);

            Log("CashReceipt " + cmd + " result: " + result);

            if (result != 0)
            {
                Thread.Sleep(500);
                string respCode = GetRetData(2);
                string approvalNo = GetRetData(3);
                // A second approval value is read from position 17, which ProcessCard does not
                // read.
                string approvalNo2 = GetRetData(17);

                return json.Serialize(new
                {
                    success = (respCode == "0000"),
                    responseCode = respCode,
                    approvalNo = approvalNo,
                    approvalNo2 = approvalNo2,
                    processType = cmd
                });
            }

            return json.Serialize(new { success = false, message = "DLL returned 0 - VAN 현금영수증 미활성화 가능성", processType = cmd });
        }

        // ==================== STOP ====================

        static string ProcessStop()
        {
            // Not synchronized, so it can run while a payment call holds the lock. The three stop
            // attempts run in turn, each in its own try so one failure does not skip the others,
            // and each outcome is stored under its own key.
            Log("ProcessStop called");
            var results = new System.Collections.Generic.Dictionary<string, object>();

            try
            {
                // 1. Call ReqStop (CatReq's stop)
                try {
                    int r = ReqStop();
                    Log("ReqStop result: " + r);
                    results["ReqStop"] = r;
                } catch (Exception ex) {
                    results["ReqStop"] = "error: " + ex.Message;
                }

                // 2. Call ReqStop_TCP (sends stop to GW)
                try {
                    int r = ReqStop_TCP("127.0.0.1", GW_PORT);
                    Log("ReqStop_TCP result: " + r);
                    results["ReqStop_TCP"] = r;
                } catch (Exception ex) {
                    results["ReqStop_TCP"] = "error: " + ex.Message;
                }

                // 3. Directly send ESC + CAN via TCP to GW (backup method)
                try {
                    using (var tcpClient = new System.Net.Sockets.TcpClient()) {
                        // int.Parse throws if GW_PORT is not numeric; that lands in this attempt's
                        // catch and is recorded under DirectESC.
                        tcpClient.Connect("127.0.0.1", int.Parse(GW_PORT));
                        var stream = tcpClient.GetStream();
                        byte[] cancelCmd = new byte[] { 0x1B, 0x18 }; // ESC + CAN
                        stream.Write(cancelCmd, 0, cancelCmd.Length);
                        results["DirectESC"] = "sent";
                        Log("Direct ESC/CAN sent to GW");
                    }
                } catch (Exception ex) {
                    results["DirectESC"] = "error: " + ex.Message;
                }

                // success is true whenever this line is reached, even if all three attempts
                // recorded errors, so callers must inspect results.
                return json.Serialize(new { success = true, results = results });
            }
            catch (Exception ex)
            {
                Log("ProcessStop error: " + ex.Message);
                return json.Serialize(new { success = false, message = ex.Message });
            }
        }

        // ==================== DLL HELPERS ====================

        static string GetRetData(int position)
        {
            // Converts the pointer only when it is non-null. A null pointer or any exception
            // yields an empty string, so a missing field compares unequal to 0000 instead of
            // throwing.
            try
            {
                IntPtr ptr = AllThatPayRetData(position);
                if (ptr != IntPtr.Zero)
                {
                    return Marshal.PtrToStringAnsi(ptr) ?? "";
                }
            }
            catch { }
            return "";
        }

        // ==================== LOG ====================

        static void Log(string message)
        {
            // Appends a timestamped line to payment_bridge.log beside the executable. File errors
            // are swallowed so logging never fails its caller, and the message still goes to the
            // console.
            try
            {
                string logPath = Path.Combine(
                    Path.GetDirectoryName(Application.ExecutablePath),
                    "payment_bridge.log"
                );
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch { }
            Console.WriteLine(message);
        }

        // ==================== CLEANUP ====================

        static void Cleanup()
        {
            // Closes the module only if the open call succeeded. Stopping the listener makes the
            // blocking GetContext in StartHttpServer throw, which ends that thread's loop, and
            // hiding the icon removes it from the tray before exit.
            try
            {
                if (isConnected) AllThatPayCloseModule();
                if (listener != null) listener.Stop();
                if (trayIcon != null) trayIcon.Visible = false;
            }
            catch { }
        }
    }
}
