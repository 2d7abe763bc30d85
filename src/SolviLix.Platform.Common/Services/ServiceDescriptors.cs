/*
 * Data holders for scheduled services (a job script and schedule) and listening services (a
 * script, instance count and restart delay), plus wrappers that pair a descriptor with an app
 * version or a reported status. The only logic is the schedule's next-run calculation, where a
 * cron string takes precedence over an interval.
 */
using System;
using NCrontab;

namespace SolviLix.Platform.Common.Services
{
    public class ServiceDescriptor
    {
        public string ServiceID { get; set; }
        public string ServiceName { get; set; }
        public string GroupName { get; set; }
        public string MetadataJson { get; set; }
        public JobDescriptor Job { get; set; }
        public bool RemovalRequested { get; set; }
    }

    public class JobDescriptor
    {
        public string JobScript { get; set; }
        public bool StopRequested { get; set; }
        public ScheduleDefinition JobSchedule { get; set; }
    }

    public class ScheduleDefinition
    {
        public string CronString { get; set; }
        public int? IntervalSeconds { get; set; }
        public int? TimeoutSeconds { get; set; }

        /// <summary>
        /// Next UTC run time: by the cron string (with seconds when it has six parts), else now plus the interval, else null.
        /// </summary>
        public DateTime? CalculateNextRun()
        {
            var now = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(CronString))
            {
                var trimmed = CronString.Trim();
                var parseOptions = new CrontabSchedule.ParseOptions
                {
                    IncludingSeconds = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length >= 6
                };
                // Parse throws on a malformed expression, so a bad cron string surfaces as an
                // exception rather than as null.
                return CrontabSchedule.Parse(trimmed, parseOptions).GetNextOccurrence(now);
            }

            // This is reached only when the cron string is null or whitespace. With
            // IntervalSeconds 90 the next run is 90 seconds from now; zero, a negative value or
            // null gives no next run.
            if (IntervalSeconds.HasValue && IntervalSeconds.Value > 0)
            {
                return now.AddSeconds(IntervalSeconds.Value);
            }

            return null;
        }
    }

    public class HostServiceDescriptor
    {
        public string ServiceUri { get; set; }
        public string ServiceName { get; set; }
        public string GroupName { get; set; }
        public int InstanceCount { get; set; }
        public int RestartDelayMillisec { get; set; }
        public string MetadataJson { get; set; }
        public string ServiceScript { get; set; }
    }

    public class ServiceDescriptorInfo
    {
        public ServiceDescriptor Descriptor { get; set; }
        public string CurrentAppVersion { get; set; }
    }

    public class HostServiceDescriptorInfo
    {
        public HostServiceDescriptor Descriptor { get; set; }
        public string CurrentAppVersion { get; set; }
    }

    public class ServiceInfo
    {
        public ServiceDescriptor Service { get; set; }
        public ServiceOperationalStatus ReportedStatus { get; set; }
    }

    public class HostServiceInfo
    {
        public HostServiceDescriptor Service { get; set; }
        public ServiceOperationalStatus ReportedStatus { get; set; }
    }
}
