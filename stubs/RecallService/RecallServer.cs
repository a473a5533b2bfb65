// Stand-in for the maker's battery recall web service (a server that can't be had here). It
// listens on 127.0.0.1 and answers the POST that BatteryTest's WebServices client sends: JSON
// naming each battery's CT label and serial number. Each CT label listed in the data file
// (recall-data.xml beside this program, or the file given on the command line, read at each
// request) answers with its state (Recall, or Recalled once replaced), replacement order URL and
// program end date; any other CT label answers NoRecall.
// Start: mono RecallService.exe <port> [data file]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Xml.Linq;

namespace RecallService
{
    public sealed class RecallServer : IDisposable
    {
        [DataContract(Name = "BatteryStatusRequest", Namespace = "")]
        private class StatusRequest
        {
            [DataMember]
            public StatusItem[] Batteries;
        }

        [DataContract(Name = "BatteryStatusReply", Namespace = "")]
        private class StatusReply
        {
            [DataMember]
            public StatusItem[] Batteries;
        }

        [DataContract(Name = "Battery", Namespace = "")]
        private class StatusItem
        {
            [DataMember(EmitDefaultValue = false)]
            public string CTLabel;
            [DataMember(EmitDefaultValue = false)]
            public string SerialNumber;
            [DataMember(EmitDefaultValue = false)]
            public string RecallState;
            [DataMember(EmitDefaultValue = false)]
            public string OrderReplacementURL;
            [DataMember(EmitDefaultValue = false)]
            public DateTime? ProgramEndDate;
        }

        private static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings { DateTimeFormat = new DateTimeFormat("yyyy-MM-dd") };

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile;

        private RecallServer(int port, string dataFile)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static RecallServer Start(int port, string dataFile)
        {
            RecallServer server = new RecallServer(port, dataFile);
            server.listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose()
        {
            listener.Close();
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
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    response.StatusCode = 400;
                    Answer(context.Request, response);
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                return;
            }
            StatusRequest status;
            try
            {
                status = (StatusRequest)new DataContractJsonSerializer(typeof(StatusRequest), Settings).ReadObject(request.InputStream);
            }
            catch (SerializationException)
            {
                return;
            }
            if (status == null || status.Batteries == null)
            {
                return;
            }

            XElement[] programs = XDocument.Load(dataFile).Root.Elements("Battery").ToArray();
            StatusReply reply = new StatusReply();
            reply.Batteries = status.Batteries.Select(battery =>
            {
                XElement program = programs.FirstOrDefault(p => (string)p.Attribute("CTLabel") == battery.CTLabel);
                if (program == null)
                {
                    return new StatusItem { CTLabel = battery.CTLabel, RecallState = "NoRecall" };
                }
                return new StatusItem
                {
                    CTLabel = battery.CTLabel,
                    RecallState = (string)program.Attribute("State"),
                    OrderReplacementURL = (string)program.Attribute("OrderReplacementURL"),
                    ProgramEndDate = (DateTime?)program.Attribute("ProgramEndDate")
                };
            }).ToArray();

            response.StatusCode = 200;
            response.ContentType = "application/json";
            new DataContractJsonSerializer(typeof(StatusReply), Settings).WriteObject(response.OutputStream, reply);
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: RecallService <port> [data file]");
                return 1;
            }
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recall-data.xml");
            using (Start(int.Parse(args[0]), dataFile))
            {
                Console.WriteLine("Recall service stand-in listening on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
