/*
 * Tests drive the real program over HTTP through Bridge and check both its JSON replies and the
 * pipe-separated packets it logs. ApiTests share one Bridge with a gateway. NoGatewayTests starts
 * its own Bridge without one. TrayTests opens the tray menu with X tools and reads it by OCR.
 * Parallel runs are disabled because every Bridge binds the same fixed port 7779.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaymentBridge.Tests
{
    /// <summary>
    /// As an xUnit class fixture, one Bridge serves every test here. Its logs pile up across tests,
    /// so checks look for contained lines, not whole output.
    /// </summary>
    public class ApiTests : IClassFixture<Bridge>
    {
        readonly Bridge bridge;

        public ApiTests(Bridge bridge) { this.bridge = bridge; }

        [Fact]
        public void StatusShowsTheModuleConnectedOnTheGatewayPortFound()
        {
            var status = Bridge.Call("/api/status");
            // JavaScriptSerializer yields boxed bools and strings, so expected values are written
            // in those types.
            Assert.Equal(true, status["success"]);
            Assert.Equal(true, status["connected"]);
            Assert.Equal(bridge.GatewayPort.ToString(), status["gwPort"]);
        }

        [Theory]
        [InlineData("/api/card/approve", "D1")]
        [InlineData("/api/card/cancel", "D2")]
        public void CardRequestIsSentAsPacketAndAnswered(string path, string processType)
        {
            // The logged packet is processType, installment, 0, amount, tax: amount 10000, tax 909
            // and installment "03" give "D1|03|0|10000|909|".
            var reply = Bridge.Call(path, "{\"amount\":10000,\"tax\":909,\"installment\":\"03\"}");
            Assert.Equal(true, reply["success"]);
            Assert.Equal("0000", reply["responseCode"]);
            Assert.NotEqual("", reply["approvalNo"]);
            Assert.Equal(processType, reply["processType"]);
            bridge.WaitFor(() => bridge.Output.Contains(processType + "|03|0|10000|909|"));

            // With the fields left out, the packet carries installment 00 and zero amounts, and
            // the reply reports failure.
            var declined = Bridge.Call(path, "{\"installment\":\"00\"}");
            Assert.Equal(false, declined["success"]);
            bridge.WaitFor(() => bridge.Output.Contains(processType + "|00|0|0|0|"));
        }

        [Fact]
        public void CardStopReachesModuleAndGateway()
        {
            var reply = Bridge.Call("/api/card/stop", "{}");
            Assert.Equal(true, reply["success"]);
            var results = (Dictionary<string, object>)reply["results"];
            // JSON integers come back as int, so the results compare against int 1.
            Assert.Equal(1, results["ReqStop"]);
            Assert.Equal(1, results["ReqStop_TCP"]);
            Assert.Equal("sent", results["DirectESC"]);
            bridge.WaitFor(() => bridge.GatewayOutput.Contains("ESC CAN"));
        }

        [Theory]
        [InlineData("/api/cash/receipt", "B1")]
        [InlineData("/api/cash/cancel", "B2")]
        public void CashReceiptSplitsSupplyAndTax(string path, string processType)
        {
            var reply = Bridge.Call(path, "{\"amount\":1100,\"phone\":\"01012345678\"}");
            Assert.Equal(true, reply["success"]);
            Assert.Equal(processType, reply["processType"]);
            Assert.NotEqual("", reply["approvalNo"]);
            // With no tax given, 1100 is split into supply 1000 and tax 100, with the phone number
            // three fields later.
            bridge.WaitFor(() => bridge.Output.Contains(processType + "|00|1000|100|||01012345678|"));

            // An explicit tax of 0 keeps the whole 1100 as supply.
            Bridge.Call(path, "{\"amount\":1100,\"tax\":0}");
            bridge.WaitFor(() => bridge.Output.Contains(processType + "|00|1100|0|"));
        }

        [Fact]
        public void ErrorsAreAnsweredAsJson()
        {
            var unknown = new Dictionary<string, object> { ["success"] = false, ["message"] = "Unknown endpoint" };
            Assert.Equal(unknown, Bridge.Call("/api/nothing"));
            // A GET to an endpoint that needs a body gets the same reply as a path that does not
            // exist.
            Assert.Equal(unknown, Bridge.Call("/api/card/approve"));

            // The expected message comes from the serializer's own exception, so the test does not
            // hard-code its wording.
            var parserError = Assert.ThrowsAny<Exception>(() => new JavaScriptSerializer().Deserialize<object>("amount=1000"));
            var notJson = Bridge.Call("/api/card/approve", "amount=1000");
            Assert.Equal(false, notJson["success"]);
            Assert.Equal(parserError.Message, notJson["message"]);

            // A foreign Origin is refused, while a localhost Origin on another port is served.
            var foreign = Bridge.Call("/api/card/approve", "{\"amount\":1000}", "http://shop.example");
            Assert.Equal(new Dictionary<string, object> { ["success"] = false, ["message"] = "Origin not allowed" }, foreign);
            Assert.Equal(true, Bridge.Call("/api/card/approve", "{\"amount\":1000}", "http://localhost:8080")["success"]);

            // A client that goes away while the card payment runs leaves the program serving.
            byte[] request = Encoding.ASCII.GetBytes("POST /api/card/approve HTTP/1.1\r\nHost: localhost\r\nContent-Length: 12\r\n\r\n{\"amount\":3}");
            // A linger time of zero makes disposal reset the connection. The client therefore
            // drops right after the program has logged the payment packet, while the payment is
            // still running.
            using (var client = new TcpClient("127.0.0.1", 7779) { LingerState = new LingerOption(true, 0) })
            {
                client.GetStream().Write(request, 0, request.Length);
                bridge.WaitFor(() => bridge.Output.Contains("D1|00|0|3|0|"));
            }
            // Gives the program time to run into the dropped connection before checking it still
            // answers.
            Thread.Sleep(1000);

            Assert.Equal(true, Bridge.Call("/api/status")["success"]);
        }
    }

    public class NoGatewayTests
    {
        [Fact]
        public void WithoutGatewayTheModuleStaysClosed()
        {
            // No gateway is started here, so GatewayPort stays 0.
            using (new Bridge(false))
            {
                var status = Bridge.Call("/api/status");
                Assert.Equal(false, status["connected"]);
                // With no gateway found, the program reports port 49884.
                Assert.Equal("49884", status["gwPort"]);

                // Without a connected module, a cash receipt fails with the program's own message.
                var cash = Bridge.Call("/api/cash/receipt", "{\"amount\":1100}");
                Assert.Equal(false, cash["success"]);
                Assert.Equal("DLL returned 0 - VAN 현금영수증 미활성화 가능성", cash["message"]);
            }
        }
    }

    public class TrayTests
    {
        [Fact]
        public void TrayMenuShowsStatusAndExitEndsTheProgram()
        {
            // trayer provides the system tray that holds the program's icon. It is killed in
            // finally, before Bridge.Dispose stops the program.
            using (var trayer = Process.Start("trayer", "--edge top --align right --widthtype request"))
            using (var bridge = new Bridge())
            {
                try
                {
                    var panel = Geometry("^panel$", bridge);
                    Thread.Sleep(1000);
                    // Right-clicks 12 px in from the panel's top-right corner, where the
                    // right-aligned panel shows the icon: a panel at X 1800 with width 120 gives x
                    // 1908.
                    Bridge.Shell($"xdotool mousemove {panel[1] + panel[3] - 12} {panel[2] + 12} click 3");
                    var menu = Geometry("^Menu PopUp$", bridge);
                    // Screenshots the menu window by id and reads it with Korean and English OCR.
                    string text = Bridge.Shell($"import -window {menu[0]} png:- | tesseract stdin - -l kor+eng");
                    Assert.Contains("상태:", text);
                    Assert.Contains("(port:7779)", text);

                    // The point is centred horizontally and 12 px above the menu's bottom edge, on
                    // its last item.
                    int x = menu[1] + menu[3] / 2, y = menu[2] + menu[4] - 12;
                    // Moving, then moving 1 px more with pauses lets the menu register the hover
                    // before the click.
                    Bridge.Shell($"xdotool mousemove {x} {y} sleep 0.5 mousemove {x + 1} {y} sleep 0.5 click 1");
                    Assert.True(bridge.Exited(10000), "the program still runs after 종료");
                    // Once the program has exited, the status endpoint must no longer answer.
                    Assert.False(Bridge.Answers());
                }
                finally { trayer.Kill(); }
            }
        }

        // Id, X, Y, width and height of the first visible window whose name fits the pattern.
        static int[] Geometry(string name, Bridge bridge)
        {
            string shell = "";
            // The lambda stores each attempt's output in shell, and the wait ends once a window's
            // geometry has been printed.
            bridge.WaitFor(() => (shell = Bridge.Shell($"xdotool search --onlyvisible --name '{name}' getwindowgeometry --shell")).Contains("HEIGHT="));
            // The first five lines are parsed by their value after '=', so only the first matching
            // window is used.
            return shell.Split('\n').Take(5).Select(line => int.Parse(line.Split('=')[1])).ToArray();
        }
    }
}
