// Stand-in for the MPesa wallet service that the plug-in calls (redeemAmt, checkStatus, cancelTransaction),
// an HttpListener on the alertURL of MpesaIntegration.config. It keeps the bills in memory and always answers
// HTTP 200 with the outcome in the JSON status. The customer's side, accepting the payment request on the phone,
// is the confirm path (<alertURL>confirm?billId=...) or a bill id typed into the console.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MpesaServer
{
    public class MpesaServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> bills = new Dictionary<string, string>();

        public static void Main()
        {
            string alertURL = ConfiguredURL();
            MpesaServer server = new MpesaServer(alertURL);
            server.Start();
            Console.WriteLine("MPesa wallet stand-in on " + alertURL);
            Console.WriteLine("Type a bill id to pay it as the customer, an empty line to stop.");
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                Console.WriteLine(server.Confirm(line.Trim())["status"]["message"]);
            }
            server.Stop();
        }

        public static string ConfiguredURL()
        {
            var configfileMap = new ConfigurationFileMap(Path.Combine(Path.GetDirectoryName(typeof(MpesaServer).Assembly.Location), "MpesaIntegration.config"));
            return ConfigurationManager.OpenMappedMachineConfiguration(configfileMap).AppSettings.Settings["alertURL"].Value;
        }

        public MpesaServer(string alertURL)
        {
            listener.Prefixes.Add(alertURL);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        // The customer accepts the payment request of a pending bill.
        public JObject Confirm(string billId)
        {
            lock (bills)
            {
                if (State(billId) != "pending")
                {
                    return NotPending(billId);
                }
                bills[billId] = "paid";
                return Status("200", "Payment of bill " + billId + " confirmed");
            }
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                body = reader.ReadToEnd();
            }
            JObject request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            string call = context.Request.Url.Segments.Last();
            JObject answer;
            if (call == "confirm")
            {
                request["billId"] = context.Request.QueryString["billId"];
                answer = Confirm((string)request["billId"]);
            }
            else if (string.IsNullOrEmpty(context.Request.QueryString["serviceUserId"]) || string.IsNullOrEmpty(context.Request.QueryString["passCode"]))
            {
                answer = Status("401", "Invalid service credentials");
            }
            else
            {
                answer = Call(call, request);
            }
            foreach (string name in new[] { "customer", "billId", "amount" })
            {
                if (request[name] != null)
                {
                    answer[name] = request[name];
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject Call(string call, JObject request)
        {
            string billId = (string)request["billId"] ?? "";
            lock (bills)
            {
                switch (call)
                {
                    case "redeemAmt":
                        string mobile = (string)request.SelectToken("customer.mobile");
                        if (string.IsNullOrEmpty(mobile))
                        {
                            return Status("400", "The customer's mobile number is missing");
                        }
                        if ((double?)request["amount"] == null || (double)request["amount"] <= 0)
                        {
                            return Status("400", "The amount must be more than 0");
                        }
                        bills[billId] = "pending";
                        return Status("200", "Payment request sent to " + mobile);
                    case "checkStatus":
                        if (State(billId) == "pending")
                        {
                            return Status("202", "Waiting for the customer to confirm the payment");
                        }
                        if (State(billId) == "paid")
                        {
                            return Status("200", "Payment received");
                        }
                        return NotPending(billId);
                    case "cancelTransaction":
                        if (State(billId) != "pending")
                        {
                            return NotPending(billId);
                        }
                        bills[billId] = "cancelled";
                        return Status("200", "Payment request of bill " + billId + " cancelled");
                }
            }
            return Status("404", "Unknown call " + call);
        }

        private string State(string billId)
        {
            string state;
            return billId != null && bills.TryGetValue(billId, out state) ? state : null;
        }

        private JObject NotPending(string billId)
        {
            switch (State(billId))
            {
                case "paid":
                    return Status("409", "Bill " + billId + " is already paid");
                case "cancelled":
                    return Status("410", "Payment request of bill " + billId + " was cancelled");
            }
            return Status("404", "No payment request for bill " + billId);
        }

        private static JObject Status(string code, string message)
        {
            return new JObject { { "status", new JObject { { "code", code }, { "message", message }, { "success", code == "200" } } } };
        }
    }
}
