/*
 * Lists the serial ports a focuser might be on, each with a display label. On Windows and Linux,
 * ports are labelled from USB vendor and product IDs: ThirdLynx, Jalrobex Serial, or FTDI Serial.
 * macOS, and any platform whose lookup throws, get plain port names.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using Jalrobex.Interfaces;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CrossCOM.Utilities;
using TorriTor;

namespace Jalrobex.FocusLynx.PortUtils
{
    class PortManagement
    {
        /// <summary>
        /// An OS other than Windows, Linux or macOS gets an empty list. An exception on any path is
        /// logged, and the plain port list is returned instead.
        /// </summary>
        internal static List<PortData> GetPorts()
        {
            List<PortData> ports = new List<PortData>();
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    ports = GetPortsWindows();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    ports = GetPortsLinux();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    ports = GetPortsMacOS();
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                ports = GetPortsGeneric();
            }

            return ports;
        }

        /// <summary>
        /// Runs the two WMI lookups at the same time and waits for both. Then it labels each port
        /// from SerialCommunicatorAsync and orders the list by Port.
        /// </summary>
        private static List<PortData> GetPortsWindows()
        {
            List<Tuple<string, string>> FTDI_Devs = null;
            List<Tuple<string, string>> ThirdLynx_devs = null;
            // Each pattern is found as plain text inside the PnP DeviceID, so its separator must
            // match the DeviceID exactly.
            Task FTDI_Task = new Task(() => { FTDI_Devs = GetDevicesFromVIDPIDWindows("VID_0403+PID_6001"); });
            Task TL_Task = new Task(() => { ThirdLynx_devs = GetDevicesFromVIDPIDWindows("VID_04D8&PID_ED77"); });

            FTDI_Task.Start();
            TL_Task.Start();

            Task.WhenAll(new Task[] { FTDI_Task, TL_Task }).Wait();

            var returnList = new List<PortData>();
            foreach (var port in SerialCommunicatorAsync.AvailibleConnectionStrings)
            {
                if (FTDI_Devs.Any(p => p.Item2 == port))
                {
                    // An FTDI DeviceID containing "+OP" marks an FTDI serial number starting with
                    // OP, which is labelled Jalrobex Serial.
                    if (FTDI_Devs.First(p => p.Item2 == port).Item1.Contains("+OP"))
                    {
                        returnList.Add(new PortData(port + $" (Jalrobex Serial)", port));
                    }
                    else
                    {
                        returnList.Add(new PortData(port + $" (FTDI Serial)", port));
                    }

                }
                else if (ThirdLynx_devs.Any(p => p.Item2 == port))
                {
                    returnList.Add(new PortData(port + " (ThirdLynx)", port));
                }
                else
                {
                    returnList.Add(new PortData(port, port));
                }
            }

            return returnList.OrderBy(p => p.Port).ToList();
        }

        /// <summary>
        /// Returns (DeviceID, port name). This is the reverse of the order GetPortPathWindows uses,
        /// so callers match the port on Item2.
        /// </summary>
        private static List<Tuple<string, string>> GetDevicesFromVIDPIDWindows(string VID_PID)
        {
            var returnList = new List<Tuple<string, string>>();
            foreach (var dev in GetPortPathWindows().Where(p => p.Item2.Contains(VID_PID)))
            {
                string SerialNumber = dev.Item2.Split('+').Last().Split('\\').First();
                returnList.Add(new Tuple<string, string>(dev.Item2, dev.Item1));
            }

            return returnList;
        }

        /// <summary>
        /// Returns (port name, DeviceID) for each PnP entity whose caption has "(COM". The port is
        /// the name from GetPortNames that appears in parentheses in the caption, or empty if none does.
        /// </summary>
        private static List<Tuple<string, string>> GetPortPathWindows()
        {
            var returnList = new List<Tuple<string, string>>();
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {
                var portnames = SerialPort.GetPortNames();
                var Items = searcher.Get().Cast<ManagementBaseObject>().ToList();
                var tList = searcher.Get().Cast<ManagementBaseObject>().ToList()
                  .Select(p => p["Caption"].ToString());

                foreach (var item in Items)
                {
                    string com = "";
                    var test = item.Properties.Cast<PropertyData>().ToList();
                    var caption = item.Properties.Cast<PropertyData>().ToList().FirstOrDefault(p => p.Name == "Caption");
                    foreach (var potentialPortMatch in portnames)
                    {
                        // The closing parenthesis stops COM1 from matching a caption with
                        // "(COM13)". For example, "USB Serial Port (COM3)" gives COM3.
                        if (caption.Value.ToString().Contains("(" + potentialPortMatch + ")"))
                            com = potentialPortMatch;
                    }

                    returnList.Add(new Tuple<string, string>(com, item.Properties.Cast<PropertyData>().FirstOrDefault(p => p.Name == "DeviceID").Value.ToString()));
                }
            }

            return returnList;
        }

        /// <summary>
        /// Runs "udevadm info" for each port in parallel and reads the serial number, vendor ID and
        /// model ID from its output. It labels the port the same way Windows does.
        /// </summary>
        private static List<PortData> GetPortsLinux()
        {
            List<PortData> Ports = new List<PortData>();
            var ports = SerialCommunicatorAsync.AvailibleConnectionStrings;
            if (ports.Any())
            {
                // Parallel.For blocks until every port is done, so Ports is complete on return.
                // The list is not sorted, so its order can vary.
                var task = Parallel.For(0, ports.Count(),
                    i =>
                    {
                        try
                        {
                            string port = ports[i];
                            var serialNumber = "";
                            var vendorID = "";
                            var productID = "";
                            using (Process p = new Process())
                            {
                                p.StartInfo = new ProcessStartInfo()
                                {
                                    FileName = "udevadm",
                                    Arguments = $"info \"{port}\"",
                                    UseShellExecute = false,
                                    RedirectStandardOutput = true,
                                    CreateNoWindow = true,
                                };
                                p.Start();
                                while (!p.StandardOutput.EndOfStream)
                                {
                                    string line = p.StandardOutput.ReadLine();

                                    if (line.Contains("ID_SERIAL_SHORT"))
                                    {
                                        try
                                        {
                                            // Takes the text after the last '='; for example, "E:
                                            // ID_VENDOR_ID=0403" gives "0403".
                                            serialNumber = line.Split('=').Last();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logging.Logger.LogMessage(ex.Message, LogEventLevel.Warning);
                                        }
                                    }

                                    if (line.Contains("ID_VENDOR_ID"))
                                    {
                                        try
                                        {
                                            vendorID = line.Split('=').Last();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logging.Logger.LogMessage(ex.Message, LogEventLevel.Warning);
                                        }
                                    }

                                    if (line.Contains("ID_MODEL_ID"))
                                    {
                                        try
                                        {
                                            productID = line.Split('=').Last();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logging.Logger.LogMessage(ex.Message, LogEventLevel.Warning);
                                        }
                                    }

                                }

                            }

                            if (vendorID.ToLower().Contains("04d8") && productID.ToLower().Contains("ed77"))
                            {
                                // Lock needed because the loop bodies add to the same list from
                                // several threads.
                                lock (Ports) Ports.Add((new PortData($"{port} (ThirdLynx)", port)));
                            }

                            else if (vendorID.Contains("0403") && productID.Contains("6001"))
                            {
                                // An FTDI serial number starting with OP marks a Jalrobex cable.
                                if (serialNumber.StartsWith("OP"))
                                {
                                    lock (Ports) Ports.Add((new PortData($"{port} (Jalrobex Serial)", port)));
                                }
                                else
                                {
                                    lock (Ports) Ports.Add((new PortData($"{port} (FTDI Serial)", port)));
                                }
                            }
                            else
                            {
                                lock (Ports) Ports.Add((new PortData(ports[i], ports[i])));
                            }
                        }
                        catch
                        {
                            // If udevadm fails or cannot start, the port is still listed under its
                            // plain name.
                            lock (Ports) Ports.Add((new PortData(ports[i], ports[i])));
                        }
                    });

            }
            return Ports;
        }

        private static List<PortData> GetPortsMacOS()
        {
            return GetPortsGeneric();
        }

        /// <summary>
        /// Label and value are both the raw port name.
        /// </summary>
        private static List<PortData> GetPortsGeneric()
        {

            List<PortData> Ports = new List<PortData>();
            foreach (var port in SerialCommunicatorAsync.AvailibleConnectionStrings)
            {
                Ports.Add(new PortData(port, port));
            }

            return Ports;

        }
    }
}
