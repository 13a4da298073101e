/*
 * Reads the first WMI Win32_VideoController record into an object, copying fifteen properties
 * before the WMI objects are disposed; on machines with several adapters only the one WMI lists
 * first is returned.
 */
using System.Linq;
using System.Management;

namespace VALTELIN.Common.Management
{
	public class Win32VideoController
	{
		public string Name { get; set; }
		public string Status { get; set; }
		/// <summary>
		/// Kept as the raw numeric code, not mapped to names.
		/// </summary>
		public ushort Availability { get; set; } // https://msdn.microsoft.com/en-us/library/aa394155(v=vs.85).aspx#properties
		public string VideoProcessor { get; set; }
		public ushort VideoMemoryType { get; set; } // https://msdn.microsoft.com/en-us/library/aa394512(v=vs.85).aspx#videomemorytype
		public ushort VideoArchitecture { get; set; } // https://msdn.microsoft.com/ja-jp/library/aa394153(v=vs.85).aspx#videoarchitecture
		public string AdapterCompatibility { get; set; }
		public string AdapterDACType { get; set; }
		/// <summary>
		/// Read as a 32-bit unsigned value, so the cast needs the property boxed as uint.
		/// </summary>
		public uint AdapterRAM { get; set; }
		/// <summary>
		/// Kept as the raw WMI string, with no date parsing.
		/// </summary>
		public string DriverDate { get; set; }
		public string DriverVersion { get; set; }
		public string InfFileName { get; set; }
		public string InfSection { get; set; }
		public string InstalledDisplayDrivers { get; set; }
		public string VideoModeDescription { get; set; }

		/// <summary>
		/// First throws InvalidOperationException when no controller exists; a null or differently
		/// typed value makes a value-type cast throw.
		/// </summary>
		public static Win32VideoController GetInstance()
		{
			using (var mc = GetManagementClass())
				using (var searcher = mc.GetInstances())
					using (var manageObject = searcher.OfType<ManagementObject>().First())
						return new Win32VideoController()
						{
							Name = (string)manageObject["Name"],
							Status = (string)manageObject["Status"],
							Availability = (ushort)manageObject["Availability"],
							VideoProcessor = (string)manageObject["VideoProcessor"],
							VideoMemoryType = (ushort)manageObject["VideoMemoryType"],
							VideoArchitecture = (ushort)manageObject["VideoArchitecture"],
							AdapterCompatibility = (string)manageObject["AdapterCompatibility"],
							AdapterDACType = (string)manageObject["AdapterDACType"],
							AdapterRAM = (uint)manageObject["AdapterRAM"],
							DriverDate = (string)manageObject["DriverDate"],
							DriverVersion = (string)manageObject["DriverVersion"],
							InfFileName = (string)manageObject["InfFilename"],
							InfSection = (string)manageObject["InfSection"],
							InstalledDisplayDrivers = (string)manageObject["InstalledDisplayDrivers"],
							VideoModeDescription = (string)manageObject["VideoModeDescription"],
						};
		}

		/// <summary>
		/// A new instance on each call; GetInstance disposes it.
		/// </summary>
		public static ManagementClass GetManagementClass() => new ManagementClass("Win32_VideoController");
	}
}
