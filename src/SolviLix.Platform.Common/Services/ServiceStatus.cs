/*
 * Status and result types passed between services and their managers: enums for run state and last
 * outcome, a timestamped status record, a script's result, and operation results with an optional
 * typed payload built through static factories.
 */
using System;

namespace SolviLix.Platform.Common.Services
{
    public enum ServiceStatus
    {
        Stopped,
        Running,
        Executing
    }

    public enum ExecutionResult
    {
        NotStarted,
        Success,
        Failure
    }

    public class ServiceOperationalStatus
    {
        /// <summary>
        /// Leaves Status as Stopped and LastResult as NotStarted, the zero values of both enums,
        /// and OperationTime at DateTime.MinValue.
        /// </summary>
        public ServiceOperationalStatus()
        {
        }

        public ServiceOperationalStatus(ServiceStatus status, ExecutionResult result, DateTime time, string message)
        {
            Status = status;
            LastResult = result;
            OperationTime = time;
            Message = message;
        }

        public ServiceStatus Status { get; set; }
        public ExecutionResult LastResult { get; set; }
        public DateTime OperationTime { get; set; }
        public string Message { get; set; }
        public string LastExecutionError { get; set; }
    }

    public class ScriptResult
    {
        public bool Failed { get; set; }
        public string ErrorMessage { get; set; }
        public string ResultJson { get; set; }
    }

    public class ServiceOperationResult
    {
        public bool Failed { get; set; }
        public string Error { get; set; }

        public static ServiceOperationResult Success()
        {
            // Success is just the defaults: Failed false and Error null.
            return new ServiceOperationResult();
        }

        public static ServiceOperationResult Failure(string error)
        {
            return new ServiceOperationResult { Failed = true, Error = error };
        }
    }

    public class ServiceOperationResult<T> : ServiceOperationResult
    {
        public T Data { get; set; }

        public static ServiceOperationResult<T> Success(T data)
        {
            return new ServiceOperationResult<T> { Data = data };
        }

        /// <summary>
        /// Hides the base Failure so a typed caller gets a ServiceOperationResult&lt;T&gt; back,
        /// with Data left at its default.
        /// </summary>
        public new static ServiceOperationResult<T> Failure(string error)
        {
            return new ServiceOperationResult<T> { Failed = true, Error = error };
        }
    }
}
