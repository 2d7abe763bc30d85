/*
 * Request shapes for registering a host service in an application, for naming one bus service by
 * application and ID, and for a cron string to validate.
 */
using System;
using System.Collections.Concurrent;
using System.Fabric;

using SolviLix.Platform.Common.Services;
using SolviLix.Platform.WebManager.Const;

namespace SolviLix.Platform.WebManager.Contract
{
	public class AddHostServiceRequest
	{
		public string AppUri { get; set; }
		public HostServiceDescriptorRequest ServiceInfo { get; set; }
	}

	public class HostServiceDescriptorRequest
	{
		public string ServiceUri { get; set; }
		public string ServiceName { get; set; }
		public string GroupName { get; set; }
		public int InstanceCount { get; set; }
		public int RestartDelayMillisec { get; set; }
		public string MetadataJson { get; set; }
		public string ServiceScript { get; set; }

		/// <summary>
		/// Names are normalized as for bus services: blank GroupName becomes a single space, blank
		/// ServiceName an empty string, and others are trimmed. InstanceCount and
		/// RestartDelayMillisec copy through as given, and are 0 when the request did not set them.
		/// </summary>
		public HostServiceDescriptor ToServiceDescriptor()
		{
			return new HostServiceDescriptor
			{
				GroupName = String.IsNullOrWhiteSpace(GroupName) ? " " : GroupName.Trim(),
				MetadataJson = MetadataJson,
				ServiceUri = ServiceUri,
				ServiceName = String.IsNullOrWhiteSpace(ServiceName) ? "" : ServiceName.Trim(),
				InstanceCount = InstanceCount,
				RestartDelayMillisec = RestartDelayMillisec,
				ServiceScript = ServiceScript
			};
		}
	}
	
	public class BusServiceInfoRequest
	{
		public string AppUri { get; set; }
		public string ServiceID { get; set; }
	}

	public class CronValidationRequest
	{
		public string CronString { get; set; }
	}
}
