// Stand-in for Windows' WMI (System.Management), which cannot be had where the OS is not Windows;
// mono's own System.Management throws NotImplementedException. Only what Sysinfo calls:
// Win32_Processor gives one instance per physical CPU with its Name from /proc/cpuinfo,
// Win32_PhysicalMemory one instance whose Capacity is MemTotal of /proc/meminfo in bytes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Builds the requested class's objects from the /proc files when GetInstances is called, and
    /// hands them back in a collection whose objects expose their single value by name through
    /// Properties.
    /// </summary>
    public class ManagementClass : IDisposable
    {
        private string m_strPath;

        public ManagementClass(string strPath)
        {
            m_strPath = strPath;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> lstObjects = new List<ManagementObject>();
            if (m_strPath == "Win32_Processor")
            {
                // one block a logical CPU; blocks of one physical id are one processor
                Dictionary<string, string> dicModels = new Dictionary<string, string>();
                foreach (string strBlock in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Dictionary<string, string> dicFields = Fields(strBlock.Split('\n'));
                    string strModel, strPhysicalID;
                    if (!dicFields.TryGetValue("model name", out strModel))
                        continue;
                    dicFields.TryGetValue("physical id", out strPhysicalID);
                    dicModels[strPhysicalID ?? ""] = strModel;
                }
                lstObjects.AddRange(dicModels.Values.Select(strModel => new ManagementObject("Name", strModel)));
            }
            else if (m_strPath == "Win32_PhysicalMemory")
            {
                string strKiB = Fields(File.ReadAllLines("/proc/meminfo"))["MemTotal"].Split(' ')[0];
                // This one instance holds all the memory the kernel reports, unlike WMI, which
                // gives one Win32_PhysicalMemory instance per installed memory module.
                lstObjects.Add(new ManagementObject("Capacity", ulong.Parse(strKiB) * 1024));
            }
            return new ManagementObjectCollection(lstObjects);
        }

        public void Dispose()
        {
        }

        // "key : value" lines
        private static Dictionary<string, string> Fields(string[] arrLines)
        {
            Dictionary<string, string> dicFields = new Dictionary<string, string>();
            foreach (string strLine in arrLines.Where(l => l.Contains(':')))
            {
                int nColon = strLine.IndexOf(':');
                dicFields[strLine.Substring(0, nColon).Trim()] = strLine.Substring(nColon + 1).Trim();
            }
            return dicFields;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private List<ManagementObject> m_lstObjects;

        public ManagementObjectCollection(List<ManagementObject> lstObjects)
        {
            m_lstObjects = lstObjects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstObjects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();

        public ManagementObject(string strName, object objValue)
        {
            Properties[strName] = new PropertyData();
            Properties[strName].Value = objValue;
        }
    }

    public class PropertyData
    {
        public object Value;
    }
}
