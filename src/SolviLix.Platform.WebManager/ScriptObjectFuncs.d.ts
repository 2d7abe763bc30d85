// Functions a scheduled job script can call on `this` (implemented by HostFunctionsScript.js).
// The job script runs as the body of an async function: it may `await` and `return` its result.
// A listening service's script gets the same functions, but its descriptor is a HostServiceDescriptorInfo
// and saveState/getState reject: a listening service keeps no state.

interface ScheduleDefinition {
    CronString: string;
    IntervalSeconds: number;
    TimeoutSeconds: number;
}

interface JobDescriptor {
    JobScript: string;
    StopRequested: boolean;
    JobSchedule: ScheduleDefinition;
}

interface ServiceDescriptor {
    ServiceID: string;
    ServiceName: string;
    GroupName: string;
    MetadataJson: string;
    Job: JobDescriptor;
    RemovalRequested: boolean;
}

interface ServiceDescriptorInfo {
    Descriptor: ServiceDescriptor;
    CurrentAppVersion: string;
}

interface HostServiceDescriptor {
    ServiceUri: string;
    ServiceName: string;
    GroupName: string;
    InstanceCount: number;
    RestartDelayMillisec: number;
    MetadataJson: string;
    ServiceScript: string;
}

interface HostServiceDescriptorInfo {
    Descriptor: HostServiceDescriptor;
    CurrentAppVersion: string;
}

interface ScriptHostFunctions {
    /** Logs a message with Verbose level. */
    logVerbose(message: any): Promise<void>;
    /** Logs a message with Information level (console.log and console.info too). */
    logInfo(message: any): Promise<void>;
    /** Logs a message with Warning level (console.warn too). */
    logWarning(message: any): Promise<void>;
    /** Logs a message with Error level (console.error too). */
    logError(message: any): Promise<void>;
    /** Saves a state value of the service; the value is kept as a string. */
    saveState(key: string, value: string): Promise<string>;
    /** Gets a state value of the service; rejects when the key was never saved. */
    getState(key: string): Promise<string>;
    /** Gets the descriptor of the running service. */
    getServiceDescriptor(): Promise<ServiceDescriptorInfo>;
}
