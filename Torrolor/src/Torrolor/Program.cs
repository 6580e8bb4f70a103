/*
 * Starts the program from positional command-line arguments. With eight or more, it fills a
 * ClientParameters object and hands it to an HttpService constructor. The order is device id, SDK
 * port, callback URL, device IP, device port, user name, password and event-subscription flag.
 * With fewer arguments it prints a JSON error that carries the assembly version.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Sockets;
using Torrolor.ProxyManager;
using Torrolor.Utils;

namespace Torrolor {
    class Program {
        static Utils.ClientParameters clientParameters = new Utils.ClientParameters();
        static void Main(string[] args) {
            // Arguments after the eighth are ignored.
            if (args.Length >= 8) {
                  clientParameters.deviceId = args[0];
                  // Both Parse calls throw on non-numeric input, ending the process.
                  clientParameters.sdkPort = int.Parse(args[1]);
                  clientParameters.callbackUrl = args[2];

                  clientParameters.ipAddress = args[3];
                  clientParameters.port = int.Parse(args[4]);
                  clientParameters.userName  = args[5];
                  clientParameters.password = args[6];
                  clientParameters.sdkEndpoint = "http://localhost";
                  // The check ignores case and matches a prefix, so "True" and "TRUEX" both
                  // subscribe; any other value leaves subscription off.
                  if (args[7].ToLower().StartsWith("true")) {
                      clientParameters.isEventSubscribed = true;
                  }
                  else {
                      clientParameters.isEventSubscribed = false;
                  }
                  HttpService s = new HttpService(clientParameters);
            }
            else {
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Version.ToString() yields four dot-separated numbers, so the hand-built JSON
                // needs no escaping.
                Console.WriteLine("{\"error\" : true, \"message\": \"Not enough arguments\", \"Version\": \"" + version + "\"}");
            }
        }
    }
}
