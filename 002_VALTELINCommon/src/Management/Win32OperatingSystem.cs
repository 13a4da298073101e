/*
 * Reads the WMI Win32_OperatingSystem record, either fully into an object or as just its four
 * memory counters. Both readers take the first instance and dispose the class, collection and
 * object after copying the values out.
 */
using System.Linq;
using System.Management;

namespace VALTELIN.Common.Management
{
	public class Win32OperatingSystem
	{
		public string Caption { get; set; }
		public string Version { get; set; }
		public string BuildNumber { get; set; }
		public string CodeSet { get; set; }
		public string CountryCode { get; set; }
		public string OSArchitecture { get; set; }
		public uint OSLanguage { get; set; }
		public ulong TotalVisibleMemorySize { get; set; }
		public ulong FreePhysicalMemory { get; set; }
		public ulong TotalVirtualMemorySize { get; set; }
		public ulong FreeVirtualMemory { get; set; }

		/// <summary>
		/// First throws InvalidOperationException if WMI returns no instance; each cast needs the
		/// property boxed as ulong, and a null value throws.
		/// </summary>
		public static (ulong totalVisibleMemorySize, ulong freePhysicalMemory, ulong totalVirtualMemorySize, ulong freeVirtualMemory) GetMemorySize()
		{
			using (var mc = GetManagementClass())
				using (var searcher = mc.GetInstances())
					using (var manageObject = searcher.OfType<ManagementObject>().First())
						return ((ulong)manageObject["TotalVisibleMemorySize"],
							(ulong)manageObject["FreePhysicalMemory"],
							(ulong)manageObject["TotalVirtualMemorySize"],
							(ulong)manageObject["FreeVirtualMemory"]);
		}

		/// <summary>
		/// Strings may come back null, but the OSLanguage and memory casts throw if their
		/// properties are null or of another type.
		/// </summary>
		public static Win32OperatingSystem GetInstance()
		{
			using (var mc = GetManagementClass())
				using (var searcher = mc.GetInstances())
					using (var manageObject = searcher.OfType<ManagementObject>().First())
						return new Win32OperatingSystem()
						{
							Caption = (string)manageObject["Caption"],
							Version = (string)manageObject["Version"],
							BuildNumber = (string)manageObject["BuildNumber"],
							CodeSet = (string)manageObject["CodeSet"],
							CountryCode = (string)manageObject["CountryCode"],
							OSArchitecture = (string)manageObject["OSArchitecture"],
							OSLanguage = (uint)manageObject["OSLanguage"],
							TotalVisibleMemorySize = (ulong)manageObject["TotalVisibleMemorySize"],
							FreePhysicalMemory = (ulong)manageObject["FreePhysicalMemory"],
							TotalVirtualMemorySize = (ulong)manageObject["TotalVirtualMemorySize"],
							FreeVirtualMemory = (ulong)manageObject["FreeVirtualMemory"],
						};
		}

		/// <summary>
		/// A new instance on each call; both readers here dispose it.
		/// </summary>
		public static ManagementClass GetManagementClass() => new ManagementClass("Win32_OperatingSystem");
	}
}
