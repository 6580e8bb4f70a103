/*
 * Handles the close and error events of a WebSocketSharp connection by writing a timestamped,
 * JSON-built entry through Logger and echoing details to the console.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Data;
using static proxyServer.Logger;
using System.Windows.Forms;
using System.Threading;
namespace proxyServer
{
    public partial class controls : WebSocketSharp.Server.WebSocketBehavior
    { 
        private string _identifier;
        private Device _device;
        /// <summary>
        /// Maps string keys to System.Threading.Timer instances and starts empty.
        /// </summary>
        private Dictionary<string, System.Threading.Timer> micTimers = new Dictionary<string, System.Threading.Timer>();
        private int micOffIn = 60000;

        public controls() {
        }
        ~controls()
        {
            Dispose();
        }
        private void Dispose()
        {
        }
        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {

            // The text passed in is the local time in month/day/year
            // hour:minute:second.millisecond form, a space, then "Controls: OnClose".
            string wsMsg = SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " " + "Controls: " + "OnClose", -1);
            proxyServer.Logger.Log("OnClose", LogType.WebSocketProcessing);
            proxyServer.Logger.Log(wsMsg, LogType.WebSocketProcessing);
            Console.WriteLine("control wss closed");
            // Reason carries whatever close reason text arrived with the close, and may be empty.
            Console.WriteLine(e.Reason);
            Dispose();
        }
        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            // Unlike OnClose, the error message is appended to the entry text and is logged in a
            // single call.
            proxyServer.Logger.Log(SessionManager.ConstructJSON(true, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + " " + "Controls: " + "OnError :" + e.Message, -1), LogType.WebSocketProcessing);
            Console.WriteLine("Controls Error");
            Console.WriteLine(e.Message);
        }
    }
}
