/*
 * Runs a small HTTP server on a system-chosen port that answers pairing requests.
 * StartHTTPListener publishes the port through Common.Port. A /pair request with a valid PIN gets
 * a tagged binary reply, and the first such request after a start stops the broadcast and begins
 * browsing for the service name it carried. A /pairingcomplete request carrying the current
 * pairing code shuts the app down. _active, guarded by _sync, keeps that switch to once per start.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Net;
using System.Threading;
using System.IO;
using HttpServer;

namespace Talnoren.WinDACPUtility.ServiceManagers
{
    public static class HTTPManager
    {
        static HttpServer.HttpListener httpListener = null;
        static object _sync = new object();
        /// <summary>
        /// True only between a successful start and either a stop or the first accepted pairing
        /// request.
        /// </summary>
        static bool _active = false;

        public static void StartHTTPListener()
        {
            StopHTTPListener();
            try
            {
                // Port 0 asks the system for a free port, which is read back after Start.
                httpListener = HttpServer.HttpListener.Create(IPAddress.Any, 0);
                httpListener.RequestReceived += httpListener_RequestReceived;
                httpListener.Start(5);
                Common.Port = httpListener.Port;
                _active = true;
            }
            catch
            {
                // Any start failure is reported on the UI thread, and the app then shuts down.
                try
                {
                    MainWindow.Instance.Dispatcher.BeginInvoke((Action)delegate()
                    {
                        MainWindow.Instance.Topmost = false;
                        MessageBox.Show("Error starting HTTP server.  Please make sure your computer is connected to a local area network and try again.");
                        App.Current.Shutdown();
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stop runs on its own thread, which gets one second before being aborted, so the caller
        /// waits no longer than about that.
        /// </summary>
        public static void StopHTTPListener()
        {
            if (httpListener != null)
            {
                try
                {
                    Thread stopThread = new Thread(DoStopHTTPListener);
                    stopThread.Start();
                    Thread.Sleep(1000);
                    stopThread.Abort();
                }
                catch { }
            }
            // Cleared even when no listener existed, so a later request cannot trigger the switch.
            _active = false;
        }

        private static void DoStopHTTPListener()
        {
            try
            {
                if (httpListener != null)
                    httpListener.Stop();
            }
            catch
            {
            }
        }

        private static void httpListener_RequestReceived(object sender, RequestEventArgs e)
        {
            IHttpClientContext ctx = (IHttpClientContext)sender;
            // A wrong code falls through and, since the path is not /pair, gets the 404 below.
            if (e.Request.Uri.LocalPath == "/pairingcomplete")
            {
                string pairingCode = e.Request.QueryString["pairingcode"].Value;
                if (pairingCode == Common.PairingCodeString)
                {
                    ctx.Respond("HTTP/1.1", HttpStatusCode.OK, "OK", "OK");
                    ctx.Close();
                    MainWindow.Instance.Dispatcher.BeginInvoke((Action)delegate()
                    {
                        App.Current.Shutdown();
                    });
                    return;
                }
            }

            if (e.Request.Uri.LocalPath != "/pair")
            {
                ctx.Respond("HTTP/1.1", HttpStatusCode.NotFound, "Invalid PIN", "Invalid PIN");
                ctx.Close();
                return;
            }

            string serviceName = e.Request.QueryString["servicename"].Value;
            
            // Invalid codes get the same 404 reply as an unknown path.
            if (!Common.IsValidPIN(e.Request.QueryString["pairingcode"].Value))
            {
                ctx.Respond("HTTP/1.1", HttpStatusCode.NotFound, "Invalid PIN", "Invalid PIN");
                ctx.Close();
                return;
            }

            // The reply nests three tagged fields, cmpg, cmnm and cmty, inside one cmpa container
            // built by Common.GetFormattedBytes.
            List<byte> dataBytes = new List<byte>();
            dataBytes.AddRange(Common.GetFormattedBytes("cmpg", Common.PairingCode));
            dataBytes.AddRange(Common.GetFormattedBytes("cmnm", Common.DeviceName));
            dataBytes.AddRange(Common.GetFormattedBytes("cmty", "iPhone"));

            byte[] dataBytesFormatted = Common.GetFormattedBytes("cmpa", dataBytes.ToArray());


            var response = e.Request.CreateResponse(ctx);
            Stream output = response.Body;
            BinaryWriter writer = new BinaryWriter(output);
            writer.Write(dataBytesFormatted);
            writer.Flush();
            response.Send();
            ctx.Close();

            // Every valid request gets the reply, but only the first after a start passes this
            // check; later ones return here.
            lock (_sync)
            {
                if (!_active)
                    return;
                _active = false;
            }
            Common.SendEventUpdate(PairingUpdateType.SearchingForLibrary);
            BonjourManager.StopDACPClientBroadcast();
            BonjourManager.StartBrowser(serviceName);
        }
    }
}
