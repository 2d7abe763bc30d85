/*
 * Exposes authorized POST endpoints that read and change business services and host service
 * registrations through a BusServicesClientProxy. The cluster tree endpoint lists the applications
 * of one type and queries each for node-host states and service lists in two concurrent batches.
 * It shapes the results into nested TreeNode levels grouped by trimmed group name. The start,
 * stop, create, delete, enable and disable endpoints each pass the request's AppUri plus a service
 * ID or descriptor to the proxy. They wrap the answer in an OperationResponse, logging exceptions
 * instead of rethrowing them. A cron check endpoint and a zip upload endpoint for application
 * configuration complete the set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NCrontab;
using SolviLix.Platform.Client;
using SolviLix.Platform.Client.ObjectsBrowser;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.WebManager.Contract;
using SolviLix.Platform.WebManager.Monitoring;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SolviLix.Platform.WebManager.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user. The empty class route means each action's own
    /// Route attribute gives its full path.
    /// </summary>
    [Authorize]
    [Route("")]
    public class BusServicesController : Controller
    {
        /// <summary>
        /// The proxy is the only route to the cluster for every endpoint and for the tree builder.
        /// The proxy and the logger both arrive through the constructor.
        /// </summary>
        private readonly BusServicesClientProxy _srvClient;
        private readonly IControllerLogger _logger;

        public BusServicesController(BusServicesClientProxy srvClient,
            IControllerLogger logger)
        {
            _srvClient = srvClient;
            _logger = logger;
        }

        [HttpPost]
        [Route("api/srvmanager/clustertree")]
        public async Task<OperationResponse> GetClusterTee(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Lists only applications of this one application type. The returned sequence
                // drives both request batches below and the final tree.
                var sfApps = await _srvClient.GetApplicationsInfoAsync(
                    "SolviLix.Platform.BusinessServicesAppType", null);

                // Keying the pending tasks by the application object lets the tree builder later
                // look up each app's own result directly.
                var nhTasks = new Dictionary<SfApplicationInfo, Task<ServiceOperationResult<List<SfNodeHostState>>>>();

                foreach (var app in sfApps)
                {
                    nhTasks.Add(app,
                        _srvClient.GetNodeHostsListAsync(app.ApplicationName, cancellationToken));
                }

                // All node-host requests run concurrently and are awaited together. If any task
                // throws, WhenAll rethrows and the catch below turns the whole call into a
                // failure. A result merely marked Failed only flags that app's branch.
                await Task.WhenAll(nhTasks.Values);

                // The service list batch starts only after every node-host request has finished,
                // so the two batches never overlap.
                var srvTasks = new Dictionary<SfApplicationInfo, Task<ServiceOperationResult<List<ServiceInfo>>>>();

                foreach (var app in sfApps)
                {
                    srvTasks.Add(app,
                        _srvClient.GetServiceListAsync(app.ApplicationName, cancellationToken));
                }

                await Task.WhenAll(srvTasks.Values);

                // Both batches have completed, so reading Result here does not block. Each app
                // node gets exactly two children, listening services and scheduled services, and
                // apps appear sorted by name.
                var lst = sfApps.OrderBy(a => a.ApplicationName)
                    .Select(a => new TreeNode
                    {
                        Label = a.ApplicationName,
                        ApplicationName = a.ApplicationName,
                        Data = a,
                        Type = "app",
                        Children = new List<TreeNode>
                        {
                            new TreeNode
                            {
                                // A failed request sets RequestFailed and leaves Children null, so
                                // the client can show the branch as failed rather than empty.
                                Label = "Listening Services",
                                ApplicationName = a.ApplicationName,
                                Data = a,
                                Type = "hostsvclist",
                                RequestFailed = nhTasks[a].Result.Failed,
                                Children = ToHostServiceGroups(a, nhTasks[a].Result)
                            },
                            new TreeNode
                            {
                                Label = "Scheduled Services",
                                ApplicationName = a.ApplicationName,
                                Data = a,
                                Type = "bussvclist",
                                RequestFailed = srvTasks[a].Result.Failed,
                                Children = ToBusServiceGroups(a, srvTasks[a].Result)
                            }
                        }
                    })
                    .ToList();

                // The payload is the list alone, with one root node per application.
                return OperationResponse.Success(lst);
            }
            catch (Exception unex)
            {
                // This action has no request body to log, so null is passed. The exception is
                // still returned to the caller inside a failure response.
                _logger.LogError(null, unex, this);
                return OperationResponse.Failure(unex);
            }
        }

        /// <summary>
        /// Builds the hostgrp and hostsrv levels under the listening services node. Entries whose
        /// registration, service or group name is missing or blank all land in one group keyed by a
        /// single space. Other group names are trimmed, so ' Billing' and 'Billing ' merge into one
        /// group. Groups are ordered by key and services by name, with a missing name sorting as an
        /// empty string.
        /// </summary>
        private List<TreeNode> ToHostServiceGroups(SfApplicationInfo app,
            ServiceOperationResult<List<SfNodeHostState>> result)
        {
            if (result.Failed)
            {
                return null;
            }

            var lst = result.Data.GroupBy(
                    s => string.IsNullOrWhiteSpace(s.HostNodeRegistration?.Service?.GroupName) ?
                        " " : s.HostNodeRegistration.Service.GroupName.Trim())
                .OrderBy(g => g.Key)
                .Select(g => new TreeNode {
                    Label = g.Key,
                    ApplicationName = app.ApplicationName,
                    Data = app,
                    Type = "hostgrp",
                    Children = g.OrderBy(s => s.HostNodeRegistration?.Service?.ServiceName ?? "")
                        .Select(s => new TreeNode
                        {
                            Label = s.HostNodeRegistration?.Service?.ServiceName,
                            ApplicationName = app.ApplicationName,
                            Data = ToHostServiceInfo(app.ApplicationName, s),
                            Type = "hostsrv",
                            ObjectStatus = s.HostNodeRegistration?.ReportedStatus
                        })
                        .ToList()
                })
                .ToList();

            return lst;
        }

        /// <summary>
        /// Flattens one node-host state into an anonymous object for the client. Every access is
        /// null-conditional, so a state missing its registration or its node-host info yields null
        /// sections rather than an exception.
        /// </summary>
        private static object ToHostServiceInfo(string appName, SfNodeHostState res)
        {
            var svcDesc = res?.HostNodeRegistration?.Service;
            var svcStatus = res?.HostNodeRegistration?.ReportedStatus;
            var nhInfo = res?.SfServiceInfo;

            // The registered descriptor's URI wins. The node-host's own URI is used only when the
            // descriptor or its URI is null.
            string srvName = svcDesc?.ServiceUri ?? nhInfo?.ServiceUri;
            // Drops the application name and the one character after it. For example, appName
            // 'apps/Bus' and srvName 'apps/Bus/Mailer' give 'Mailer'. A null srvName gives a null
            // shortName.
            string shortName = srvName?.Substring(appName.Length + 1);

            // LastResult and Status are sent as their ToString text. Each nested section is null
            // when its source object is null.
            return new
            {
                appName,
                serviceName = srvName,
                shortName,
                serviceDescr = svcDesc == null ? null : new
                {
                    svcDesc.ServiceUri,
                    svcDesc.ServiceName,
                    svcDesc.GroupName,
                    svcDesc.MetadataJson,
                    svcDesc.InstanceCount,
                    svcDesc.ServiceScript,
                },
                serviceStatus = svcStatus == null ? null : new
                {
                    lastResult = svcStatus.LastResult.ToString(),
                    lastError = svcStatus.LastExecutionError,
                    status = svcStatus.Status.ToString(),
                    opTime = svcStatus.OperationTime,
                    message = svcStatus.Message
                },
                healthStatus = nhInfo == null ? null : new
                {
                    nhInfo.ServiceUri,
                    nhInfo.ServiceTypeName,
                    nhInfo.HealthState,
                    nhInfo.ServiceStatus
                },
            };
        }

        /// <summary>
        /// Builds the busgrp and bussrv levels under the scheduled services node. It groups and
        /// sorts the same way as the host groups: blank group names share the single-space key,
        /// other names are trimmed, and services sort by name.
        /// </summary>
        private List<TreeNode> ToBusServiceGroups(SfApplicationInfo app,
            ServiceOperationResult<List<ServiceInfo>> result)
        {
            if (result.Failed)
            {
                return null;
            }

            var lst = result.Data.GroupBy(
                    s => string.IsNullOrWhiteSpace(s.Service.GroupName) ?
                        " " : s.Service.GroupName.Trim())
                .OrderBy(g => g.Key)
                .Select(g => new TreeNode
                {
                    Label = g.Key,
                    ApplicationName = app.ApplicationName,
                    Data = app,
                    Type = "busgrp",
                    Children = g.OrderBy(s => s.Service.ServiceName)
                        .Select(s => new TreeNode
                        {
                            Label = s.Service.ServiceName,
                            ApplicationName = app.ApplicationName,
                            Data = ToBusServiceInfo(app.ApplicationName, s),
                            Type = "bussrv",
                            ObjectStatus = s.ReportedStatus
                        })
                        .ToList()
                })
                .ToList();

            return lst;
        }

        /// <summary>
        /// Unlike the host version, serviceDescr, job and serviceStatus are always present objects.
        /// When Service, Job, JobSchedule or ReportedStatus is missing, only their fields come out
        /// null. The job name repeats the service name.
        /// </summary>
        private static object ToBusServiceInfo(string appName, ServiceInfo res)
        {
            return new
            {
                appName,
                serviceDescr = new
                {
                    svcId = res.Service?.ServiceID,
                    name = res.Service?.ServiceName,
                    group = res.Service?.GroupName,
                    metadataJson = res.Service?.MetadataJson,
                    job = new
                    {
                        name = res.Service?.ServiceName,
                        jobScript = res.Service?.Job?.JobScript,
                        stopRequested = res.Service?.Job?.StopRequested,
                        cron = res.Service?.Job?.JobSchedule?.CronString,
                        intervalSecs = res.Service?.Job?.JobSchedule?.IntervalSeconds,
                        timeoutSecs = res.Service?.Job?.JobSchedule?.TimeoutSeconds,
                    }
                },
                serviceStatus = new
                {
                    lastResult = res.ReportedStatus?.LastResult.ToString(),
                    lastError = res.ReportedStatus?.LastExecutionError,
                    status = res.ReportedStatus?.Status.ToString(),
                    opTime = res.ReportedStatus?.OperationTime,
                    message = res.ReportedStatus?.Message
                }
            };
        }

        [HttpPost]
        [Route("api/srvmanager/startbussvc")]
        public async Task<OperationResponse> StartBusService([FromBody] BusServiceInfoRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // A Failed result carries the proxy's Error to the client. Only thrown exceptions
                // are logged here, together with the request.
                var resp = await _srvClient.StartBusServiceAsync(rqst.AppUri, rqst.ServiceID);
                    if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }

            // Start replies with a fixed true on success, whereas create, delete, enable and
            // disable pass the proxy's Data through.
            return OperationResponse.Success(true);
        }

        [HttpPost]
        [Route("api/srvmanager/stopbussvc")]
        public async Task<OperationResponse> StopBusService([FromBody] BusServiceInfoRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Mirrors StartBusService, with the same request shape and the same
                // true-on-success reply.
                var resp = await _srvClient.StopBusServiceAsync(rqst.AppUri, rqst.ServiceID);
                if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }

            return OperationResponse.Success(true);
        }

        [HttpPost]
        [Route("api/srvmanager/updatebussvc")]
        public async Task<OperationResponse> CreateOrUpdateBusService([FromBody] AddBusServiceRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // A request without ServiceInfo passes a null descriptor to the proxy rather than
                // being rejected here.
                var rq = rqst.ServiceInfo?.ToServiceDescriptor();

                var resp = await _srvClient.CreateOrUpdateBusServiceAsync(rqst.AppUri, rq, cancellationToken);
                if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }

                // Whatever Data the proxy returns for the create or update is handed back as it
                // is.
                return OperationResponse.Success(resp.Data);
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }
        }

        [HttpPost]
        [Route("api/srvmanager/deletebussvc")]
        public async Task<OperationResponse> DeleteBusService([FromBody] BusServiceInfoRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Deletion is addressed only by AppUri and ServiceID, the same request type that
                // start and stop use.
                var resp = await _srvClient.DeleteBusServiceAsync(rqst.AppUri, rqst.ServiceID);
                if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }

                return OperationResponse.Success(resp.Data);
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }
        }

        [HttpPost]
        [Route("api/srvmanager/validatecron")]
        public OperationResponse ValidateCronExpression([FromBody] CronValidationRequest rqst)
        {
            // Empty or whitespace input is answered as an invalid result, not a failure, and never
            // reaches the parser.
            if (string.IsNullOrWhiteSpace(rqst.CronString))
            {
                return OperationResponse.Success(new { isValid = false, message = "Empty cron expression"});
            }

            try
            {
                var trimmed = rqst.CronString.Trim();
                bool withSeconds = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length >= 6;
                var parseOptions = new CrontabSchedule.ParseOptions
                {
                    IncludingSeconds = withSeconds
                };
                // Parse is called only for its exception, and the parsed schedule is discarded.
                CrontabSchedule.Parse(trimmed, parseOptions);
                return OperationResponse.Success(new { isValid = true });
            }
            catch (Exception unex)
            {
                // Parse errors still produce a Success response. The client therefore always reads
                // isValid and can show the parser's message instead of treating the call as
                // failed.
                return OperationResponse.Success(
                    new { isValid = false, message = unex.Message });
            }
        }

        [HttpPost]
        [Route("api/config/uploadzip")]
        public async Task<IActionResult> UploadAppConfigZip(System.Threading.CancellationToken cancellationToken)
        {
            // Checked first, because reading Request.Form on a non-form content type throws.
            if (!Request.HasFormContentType)
            {
                return BadRequest();
            }

            var files = Request.Form.Files;
            if (!files.Any()) {
                return BadRequest("No files in the request.");
            }

            var appName = Request.Form["platformAppUri"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(appName))
            {
                return BadRequest("No application name in the request.");
            }

            // Only the first uploaded file is used, and any others are ignored.
            var file = files[0];
            using (var memoryStream = new MemoryStream())
            {
                // The whole file is buffered in memory and sent to the proxy as one byte array.
                file.CopyTo(memoryStream);
                await _srvClient.UpdateAppConfiguration(
                    appName, memoryStream.ToArray(), true,
                    cancellationToken);
            }

            // Unlike the other actions, this returns a plain IActionResult and has no catch block,
            // so proxy exceptions are not wrapped in an OperationResponse. On success it echoes
            // the application name.
            return Ok(appName);
        }

        [HttpPost]
        [Route("api/srvmanager/updatehostsvc")]
        public async Task<OperationResponse> CreateOrUpdateHostServiceRegistration([FromBody] AddHostServiceRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // As with bus services, a missing ServiceInfo yields a null descriptor that goes
                // straight to the proxy. The descriptor here is for a host service registration.
                var rq = rqst.ServiceInfo?.ToServiceDescriptor();

                var resp = await _srvClient.CreateOrUpdateHostServiceRegistrationAsync(rqst.AppUri, rq, cancellationToken);
                if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }

                return OperationResponse.Success(resp.Data);
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }
        }

        [HttpPost]
        [Route("api/srvmanager/deletehostsvc")]
        public async Task<OperationResponse> DeleteHostServiceRegistration([FromBody] BusServiceInfoRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Host registrations are removed by the same AppUri and ServiceID pair that the
                // bus service actions use.
                var resp = await _srvClient.DeleteHostServiceRegistrationAsync(rqst.AppUri, rqst.ServiceID);
                if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }

                return OperationResponse.Success(resp.Data);
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }
        }

        [HttpPost]
        [Route("api/srvmanager/enablehostsvc")]
        public async Task<OperationResponse> EnableHostService([FromBody] BusServiceInfoRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Enable returns the proxy's Data on success, not the fixed true that start and
                // stop return.
                var resp = await _srvClient.EnableHostServiceAsync(rqst.AppUri, rqst.ServiceID);
                if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }

                return OperationResponse.Success(resp.Data);
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }
        }

        [HttpPost]
        [Route("api/srvmanager/disablehostsvc")]
        public async Task<OperationResponse> DisableHostService([FromBody] BusServiceInfoRequest rqst, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // Counterpart of EnableHostService, with identical request handling and error
                // wrapping.
                var resp = await _srvClient.DisableHostServiceAsync(rqst.AppUri, rqst.ServiceID);
                if (resp.Failed)
                {
                    return OperationResponse.Failure(resp.Error);
                }

                return OperationResponse.Success(resp.Data);
            }
            catch (Exception unex)
            {
                _logger.LogError(rqst, unex, this);
                return OperationResponse.Failure(unex);
            }
        }
    }
}
