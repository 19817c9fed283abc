/*
 * Lists serial ports by asking WMI for every Plug and Play device and keeping those whose caption
 * holds "(COM". The query uses ProcessConnection's options and a scope built for machine "." and
 * namespace \root\cimv2. The searcher is disposed once the loop ends. When nothing matches, the
 * result is an empty list, never null.
 */
using System.Collections.Generic;
using System.Management;

namespace GalbeTor
{
    /// <summary>
    /// Name ("COMn") and description of one serial port, read from WMI's Win32_PnPEntity, whose
    /// captions end in the port name, e.g. "USB Serial Port (COM3)".
    /// </summary>
    public class COMPortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();

            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(".", options, @"\root\cimv2");

            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity");
            ManagementObjectSearcher comPortSearcher = new ManagementObjectSearcher(connectionScope, objectQuery);

            using (comPortSearcher)
            {
                foreach (ManagementObject obj in comPortSearcher.Get())
                {
                    object captionObj = obj["Caption"];
                    // Devices without a caption are skipped, so ToString is never called on null.
                    if (captionObj == null)
                    {
                        continue;
                    }
                    string caption = captionObj.ToString();
                    if (caption.Contains("(COM"))
                    {
                        COMPortInfo comPortInfo = new COMPortInfo();
                        // Keeps the text from the last "(COM" onward and drops every parenthesis:
                        // "USB Serial Port (COM3)" gives "(COM3)", then "COM3".
                        comPortInfo.Name = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                        comPortInfo.Description = caption;
                        comPortInfoList.Add(comPortInfo);
                    }
                }
            }
            return comPortInfoList;
        }
    }
}
