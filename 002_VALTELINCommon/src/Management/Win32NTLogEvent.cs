/*
 * Reads Windows event log records through the WMI Win32_NTLogEvent class into plain objects,
 * either every record or one day of the Application log. Both readers map the same ten properties
 * and materialise the list with ToList before the using blocks dispose the WMI collections, so the
 * returned objects no longer depend on WMI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace VALTELIN.Common.Management
{
	public class Win32NTLogEvent
	{
		public string CategoryString { get; set; }
		public ushort EventCode { get; set; }
		public uint EventIdentifier { get; set; }
		public byte EventType { get; set; }
		public string LogFile { get; set; }
		public uint RecordNumber { get; set; }
		public string SourceName { get; set; }
		public string Message { get; set; }
		public string Type { get; set; }
		public DateTime TimeGenerated { get; set; }

		/// <summary>
		/// Enumerates every instance of the class across all event logs; each value-type cast needs
		/// the property to hold exactly that boxed type, and a null value there throws.
		/// </summary>
		public static List<Win32NTLogEvent> GetInstances()
		{
			// TimeGenerated arrives as a CIM datetime string; ParseExact matches the -000 offset
			// suffix as literal text, so any other offset throws FormatException, and no offset is
			// applied to the result.
			using (var mc = GetManagementClass())
				using (var searcher = mc.GetInstances())
					return searcher.OfType<ManagementObject>()
						.Select(manageObject => new Win32NTLogEvent()
						{
							CategoryString = (string)manageObject["CategoryString"],
							EventCode = (ushort)manageObject["EventCode"],
							EventIdentifier = (uint)manageObject["EventIdentifier"],
							EventType = (byte)manageObject["EventType"],
							LogFile = (string)manageObject["LogFile"],
							RecordNumber = (uint)manageObject["RecordNumber"],
							SourceName = (string)manageObject["SourceName"],
							Message = (string)manageObject["Message"],
							Type = (string)manageObject["Type"],
							TimeGenerated = DateTime.ParseExact(manageObject["TimeGenerated"].ToString(),
								"yyyyMMddHHmmss.ffffff-000",
								CultureInfo.InvariantCulture),
						}).ToList();
		}

		public static List<Win32NTLogEvent> GetApplicationLogEvents(DateTime date)
		{
			// Both bounds are day strings with the time dropped, so a date at any hour selects
			// from that day's midnight up to the next day's midnight.
			string queryString = $"Select * from Win32_NTLogEvent where LogFile='Application' and TimeGenerated >= '{date.Date:yyyy-MM-dd}' and TimeGenerated < '{date.AddDays(1):yyyy-MM-dd}'";

			var query = new ObjectQuery(queryString);
			using (var searcher = new ManagementObjectSearcher(query))
			using (var searcherCollection = searcher.Get())
				return searcherCollection.OfType<ManagementObject>()
					.Select(manageObject => new Win32NTLogEvent()
					{
						CategoryString = (string)manageObject["CategoryString"],
						EventCode = (ushort)manageObject["EventCode"],
						EventIdentifier = (uint)manageObject["EventIdentifier"],
						EventType = (byte)manageObject["EventType"],
						LogFile = (string)manageObject["LogFile"],
						RecordNumber = (uint)manageObject["RecordNumber"],
						SourceName = (string)manageObject["SourceName"],
						Message = (string)manageObject["Message"],
						Type = (string)manageObject["Type"],
						TimeGenerated = DateTime.ParseExact(manageObject["TimeGenerated"].ToString(),
							"yyyyMMddHHmmss.ffffff-000",
							CultureInfo.InvariantCulture),
					}).ToList();
		}

		/// <summary>
		/// A new instance on each call; GetInstances disposes the one it creates.
		/// </summary>
		public static ManagementClass GetManagementClass() => new ManagementClass("Win32_NTLogEvent");
	}
}
