/*
 * Asks the battery recall service about each detected battery and writes its answer back onto the
 * batteries held in the SystemInfo. GetBatteryStatus reads the service address from the
 * configuration file and serializes a request of CT labels and serial numbers to JSON. It POSTs
 * that request inside a ServerCertificateValidationScope, reads the JSON reply and copies each
 * reply item onto the batteries with the same CT label. The nested data contracts give the JSON
 * shape in both directions. Any exception ends the call with WebxStatus set and false returned,
 * and batteries updated before the failure keep their new values.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BatteryTest;

namespace IXVEVO.BRCU
{
    /// <summary>
    /// Client of the battery recall service. The service address is the RecallServiceUrl setting
    /// in the program's configuration file (BatteryTest.exe.config).
    /// </summary>
    public class WebServices
    {
        /// <summary>
        /// Stored in sysInfo.WebxStatus when any step of the exchange throws.
        /// </summary>
        private const string NotAvailableStatus = "Web service is not available , please check back later";

        Program BT = new Program();

        [DataContract(Name = "BatteryStatusRequest", Namespace = "")]
        internal class BatteryStatusRequest
        {
            [DataMember]
            public BatteryStatusItem[] Batteries;
        }

        [DataContract(Name = "BatteryStatusReply", Namespace = "")]
        internal class BatteryStatusReply
        {
            [DataMember]
            public BatteryStatusItem[] Batteries;
        }

        /// <summary>
        /// One item type serves both directions: the request fills only CTLabel and SerialNumber,
        /// and EmitDefaultValue = false keeps the null members out of the posted JSON.
        /// </summary>
        [DataContract(Name = "Battery", Namespace = "")]
        internal class BatteryStatusItem
        {
            [DataMember(EmitDefaultValue = false)]
            public string CTLabel;
            [DataMember(EmitDefaultValue = false)]
            public string SerialNumber;
            [DataMember(EmitDefaultValue = false)]
            public string RecallState;
            [DataMember(EmitDefaultValue = false)]
            public string OrderReplacementURL;
            /// <summary>
            /// With the serializer settings below, this travels as a year-month-day string rather
            /// than the serializer's default date form.
            /// </summary>
            [DataMember(EmitDefaultValue = false)]
            public DateTime? ProgramEndDate;
        }

        /// <summary>
        /// Sends the CT label and serial number of every detected battery in one POST, and sets
        /// each battery's recall state, replacement URL and program end date from the reply. Any
        /// failure sets WebxStatus to the not-available message and returns false.
        /// </summary>
        public bool GetBatteryStatus(ref SystemInfo sysInfo)
        {
            try
            {
                // A missing RecallServiceUrl setting makes the indexer give null, so .Value throws
                // here and the call takes the not-available path.
                string url = ConfigurationManager.OpenExeConfiguration(typeof(WebServices).Assembly.Location).AppSettings.Settings["RecallServiceUrl"].Value;
                DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
                settings.DateTimeFormat = new DateTimeFormat("yyyy-MM-dd");

                BatteryStatusRequest statusRequest = new BatteryStatusRequest();
                // Slots holding the "No Battery Detected" placeholder are not sent; if every slot
                // is empty, an empty array is still posted.
                statusRequest.Batteries = sysInfo.Batteries.Where(battery => battery.CTNumber != "No Battery Detected")
                    .Select(battery => new BatteryStatusItem { CTLabel = battery.CTNumber, SerialNumber = battery.SerialNumber }).ToArray();

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                BatteryStatusReply statusReply;
                using (new ServerCertificateValidationScope(request))
                {
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        new DataContractJsonSerializer(typeof(BatteryStatusRequest), settings).WriteObject(requestStream, statusRequest);
                    }
                    // GetResponse throws WebException on an error status, which lands in the catch
                    // below.
                    using (WebResponse response = request.GetResponse())
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        statusReply = (BatteryStatusReply)new DataContractJsonSerializer(typeof(BatteryStatusReply), settings).ReadObject(responseStream);
                    }
                }

                // Reply items are matched by CT label, not by position or serial number. An item
                // whose label matches no battery is ignored, and a reply without Batteries gives a
                // null array that throws here.
                foreach (BatteryStatusItem item in statusReply.Batteries)
                {
                    foreach (Battery battery in sysInfo.Batteries.Where(battery => battery.CTNumber == item.CTLabel))
                    {
                        // Enum.Parse is case-sensitive and also accepts numeric strings, so "1"
                        // gives Recall. A null or unknown state throws, and any batteries set
                        // before it keep their values.
                        battery.RecallState = (RecallStateEnum)Enum.Parse(typeof(RecallStateEnum), item.RecallState);
                        // An absent URL is stored as an empty string, never null.
                        battery.OrderReplacementURL = item.OrderReplacementURL ?? "";
                        battery.ProgramEndDate = item.ProgramEndDate;
                        BT.WriteDebugLogs("Battery ( CT:" + battery.CTNumber + " ) recall state: " + battery.RecallState);
                    }
                }
                // True even when the reply named none of the batteries that were sent.
                return true;
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("An exception occurred 'GetBatteryStatus' : " + ex.Message);
                // WebxStatus is set only here; a successful call leaves its earlier value
                // untouched.
                sysInfo.WebxStatus = NotAvailableStatus;
                return false;
            }
        }
    }
}
