// Stand-in for the calibration unit's network power switch: an HTTP server on 127.0.0.1 with a
// few outlets (numbered from 1, all off at start). GET /ov.html?cmd=1&p=PORT&s=STATE switches an
// outlet; every GET /ov.html answers a page with one powerstate line per outlet, in outlet order.
// Run on its own: mono RalviLor.Stubs.exe PORT
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace RalviLor.Stubs
{
    public class PowerSwitch : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly int[] states = new int[4];

        public PowerSwitch(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new PowerSwitch(int.Parse(args[0])))
            {
                Console.WriteLine("Power switch stand-in on http://127.0.0.1:" + args[0] + "/ov.html");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;   // stopped
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            if (context.Request.Url.AbsolutePath != "/ov.html")
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            int port, state;
            var query = context.Request.QueryString;
            if (query["cmd"] == "1" && int.TryParse(query["p"], out port) && int.TryParse(query["s"], out state)
                && port >= 1 && port <= states.Length && (state == 0 || state == 1))
            {
                lock (states)
                    states[port - 1] = state;
            }
            StringBuilder page = new StringBuilder("<html><head>\n");
            lock (states)
                foreach (int s in states)
                    page.Append("<meta http-equiv=\"powerstate\" content=\"" + s + "\">\n");
            page.Append("</head><body>Power switch stand-in</body></html>\n");
            byte[] body = Encoding.ASCII.GetBytes(page.ToString());
            response.ContentType = "text/html";
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
