/*
 * Reads every instance of the WMI class Win32_CodecFile and copies seven of its properties into
 * plain objects that stay usable after the WMI handles are released.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace VALTELIN.Common.Management
{
    public class Win32CodecFile
    {
        public static List<Win32CodecFile> GetInstances()
        {
            // ToList runs the query while the class and collection are still open; a lazy Select
            // returned from here would enumerate them after disposal.
            using (var manageClass = GetManagementClass())
                using (var manageCollection = manageClass.GetInstances())
                    return manageCollection.OfType<ManagementObject>()
                    .Select(manageObject => new Win32CodecFile()
                    {
                        Name = (string)manageObject["Name"],
                        Description = (string)manageObject["Description"],
                        Status = (string)manageObject["Status"],
                        FileSize = (ulong)manageObject["FileSize"],
                        Manufacturer = (string)manageObject["Manufacturer"],
                        Version = (string)manageObject["Version"],
                        Group = (string)manageObject["Group"],
                    }).ToList();
        }

        /// <summary>
        /// The caller owns the returned class and must dispose it.
        /// </summary>
        public static ManagementClass GetManagementClass()
        {
            return new ManagementClass("Win32_CodecFile");
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public ulong FileSize { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }
        public string Group { get; set; }
    }
}
