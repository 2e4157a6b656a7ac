using System;
using System.Collections.Generic;
using System.IO.Ports;
using Microsoft.Win32;

namespace CardReader
{
    class PortSeeker
    {
        /// <summary>
        /// Returns true only for the first value of this key that is named ValueName, lives under a
        /// key path containing both VID and PID, and holds one of the valid port names.
        /// </summary>
        private bool SeekValue(RegistryKey regKey, string VID, string PID, string ValueName, string[] validNames, List<string>  outValues)
        {
            string[] valueNames = regKey.GetValueNames();

            foreach (string currValueName in valueNames)
            {
                if (currValueName != ValueName)
                    continue;
                string name = regKey.Name;
                if (name.Contains(PID) && name.Contains(VID))
                {
                    if (regKey.GetValueKind(currValueName) == RegistryValueKind.String)
                    {
                        string value = (string)regKey.GetValue(currValueName, string.Empty);
                        List<string> names = new List<string>(validNames);
                        if(names.Contains(value))
                        {
                            outValues.Add(value);
                            return true;    // torna se ha trovato la prima
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks every subkey recursively and collects matches into outValues. Subkeys that cannot
        /// be opened are skipped.
        /// </summary>
        private bool Seek(RegistryKey regKey, string VID, string PID, string ValueName, string[] validNames, List<string> outValues)
        {
            try
            {
                if (regKey == null)
                    return false;

                string[] subKeyNames = regKey.GetSubKeyNames();
                foreach (string currSubKey in subKeyNames)
                {
                    try
                    {
                        using (RegistryKey regPath = regKey.OpenSubKey(currSubKey))
                        {
                            SeekValue(regPath, VID, PID, ValueName, validNames, outValues);
                            Seek(regPath, VID, PID, ValueName, validNames, outValues);
                        }
                    }
                    catch
                    {
                    }
                }
                return outValues.Count > 0;
            }
            catch
            {
            }
            return false;
        }

        private List<String> GetPortNames(string filterVID, string filterPID)
        {
            // USB device entries under the Enum tree hold a Device Parameters value called
            // PortName, which is the COM name.
            RegistryKey regKey = Registry.LocalMachine;
            string path = @"SYSTEM\CurrentControlSet\Enum\USB";

            List<string> outValues = new List<string>();
            List<string> result = new List<string>();
            string[] activeCOM = SerialPort.GetPortNames();
            using (RegistryKey subKey = regKey.OpenSubKey(path))
            {
                // Cerca le porte "buone", inserisce in outValues quelle che riconoscono il VID e il PID   
                this.Seek(subKey, filterVID, filterPID, "PortName", activeCOM, outValues);  
            }

            // The results follow the order of SerialPort.GetPortNames, so "first" in
            // GetUsbToSerialPortName means first in that order.
            foreach (var par in activeCOM)
            {
                if (outValues.Contains(par))
                {
                    result.Add(par);
                }
            }
            return result;      // restituisce tutte la porte che ha trovato le quali sono attive nel sistema
        }

        /// <summary>
        /// defaultPortName is not used. An empty string signals that no matching port was found.
        /// </summary>
        public static string GetUsbToSerialPortName(string filterVID, string filterPID, string defaultPortName)
        {
            PortSeeker ps = new PortSeeker();
            List<string> portNames = ps.GetPortNames(filterVID, filterPID);
            if (portNames.Count > 0)
            {
                return portNames[0];
            }
            return string.Empty;
        }
    }
}
