/*
 * Request shapes for adding or updating a bus service in an application, and their conversion to
 * ServiceDescriptor. The job part's cron, interval and timeout are gathered into one schedule on
 * conversion.
 */
using System;
using System.Collections.Concurrent;
using System.Fabric;

using SolviLix.Platform.Common.Services;
using SolviLix.Platform.WebManager.Const;

namespace SolviLix.Platform.WebManager.Contract
{
	public class AddBusServiceRequest
	{
		public string AppUri { get; set; }
		public BusServiceDescriptorRequest ServiceInfo { get; set; }
	}

	public class BusServiceDescriptorRequest
	{
		public string ServiceID { get; set; }
		public string ServiceName { get; set; }
		public string GroupName { get; set; }
		public string MetadataJson { get; set; }
		public JobDescriptorRequest Job { get; set; }

		/// <summary>
		/// Blank GroupName becomes a single space, blank ServiceName an empty string, and other
		/// values are trimmed ("  Jobs " becomes "Jobs"). A null Job stays null; otherwise a
		/// schedule is always built, even when all three of its values are null.
		/// </summary>
		public ServiceDescriptor ToServiceDescriptor()
		{
			return new ServiceDescriptor
			{
				GroupName = String.IsNullOrWhiteSpace(GroupName) ? " " : GroupName.Trim(),
				MetadataJson = MetadataJson,
				ServiceID = ServiceID,
				ServiceName = String.IsNullOrWhiteSpace(ServiceName) ? "" : ServiceName.Trim(),
				Job = Job != null ? new JobDescriptor
				{
					StopRequested = Job.StopRequested,
					JobScript = Job.JobScript,
					JobSchedule = new ScheduleDefinition
					{
						CronString = Job.CronString,
						IntervalSeconds = Job.IntervalSeconds,
						TimeoutSeconds = Job.TimeoutSeconds
					}
				}
				: null,
			};
		}
	}
	public class JobDescriptorRequest
	{
		public string JobScript { get; set; }
		public bool StopRequested { get; set; }
		public string CronString { get; set; }
		public int? IntervalSeconds { get; set; }
		public int? TimeoutSeconds { get; set; }
	}
}
