namespace SolviLix.Platform.Client.ObjectsBrowser
{
    using System;
    using System.Collections.Generic;

    using Microsoft.ServiceFabric.Actors;
    using Microsoft.ServiceFabric.Actors.Query;

    /// <summary>
    /// Nothing sets Failed at construction, so a new instance reads as success until a caller marks
    /// it failed. Message stays null unless assigned.
    /// </summary>
    public class ClientOperationResponse
    {
        public bool Failed { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Adds a payload to the base response. Data holds default(T), null or zero, until it is
    /// assigned.
    /// </summary>
    public class ClientOperationResponse<T> : ClientOperationResponse
    {
        public T Data { get; set; }
    }

    /// <summary>
    /// Values are explicit and not contiguous. Anything that stores these as numbers or casts them
    /// depends on them, so they must not be renumbered.
    /// </summary>
    public enum SfHealthState
    {
        Invalid = 0,

        Ok = 1,

        Warning = 2,

        Error = 3,

        Unknown = 65535,
    }
    
/// <summary>
/// Result page object that has the list of items in the current requested continuation page, 
/// and the continuation token to get the next page.
/// </summary>
/// <typeparam name="T">Result value type</typeparam>
public class PagedResultList<T> : List<T>
{
   /// <summary>
   /// Constructor
   /// </summary>
   public PagedResultList() : base() { }

   /// <summary>
   /// Constructor
   /// </summary>
   /// <param name="items">Result list.</param>
   /// <param name="continuationToken">Continuation token to get the next page.</param>
   public PagedResultList(IEnumerable<T> items, string continuationToken = null)
   {
       // A null sequence yields an empty page instead of the ArgumentNullException that AddRange
       // would throw.
       if (items != null) { this.AddRange(items); }
       // Defaults to null, so a page built without a token reports no further pages.
       this.continuationToken = continuationToken;
   }

   #region Public Members

   /// <summary>
   /// Continuation token to get the next page.
   /// </summary>
   /// <remarks>
   /// A continuation token is a token that Service Fabric uses to keep track of paging context for GetXXXPagedList operations. 
  /// It represents where the next page starts. 
  /// It is used to retrieve the next page from the cluster. 
  /// If there are more pages, it is set to a non-null value. 
  /// Its format is opaque to client code. 
  /// Pass this value as the corresponding argument back to the GetXXXPagedList call to get the next page.
   /// </remarks>
   public string continuationToken { get; set; }

   #endregion
}

    public class SfActorStateValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class SfActorInfo
    {
        public static SfActorInfo FromActorInfo(ActorInformation s)
        {
            // The kind is converted by a numeric cast, so SfActorIdKind must keep the same member
            // order as ActorIdKind (Long, Guid, String). Reordering it would silently relabel
            // every ID. Each getter is called only for its matching kind, so at most one of
            // GuidID, LongID and StringID is non-null and the rest stay null. A null s throws
            // NullReferenceException on the first member access.
            var result = new SfActorInfo
            {
                IsActive = s.IsActive,
                ActorIdString = GetActorIdString(s.ActorId),
                ActorID = s.ActorId == null ? null : new SfActorId()
                {
                    Kind = (SfActorIdKind)s.ActorId.Kind,
                    GuidID = s.ActorId.Kind != ActorIdKind.Guid ? null : (Guid?)s.ActorId.GetGuidId(),
                    LongID = s.ActorId.Kind != ActorIdKind.Long ? null : (long?)s.ActorId.GetLongId(),
                    StringID = s.ActorId.Kind == ActorIdKind.String ? s.ActorId.GetStringId() : null,
                },
            };
            return result;
        }

        /// <summary>
        /// Builds the text form of an ID. A long 42 gives "42", a Guid gives the 36-character
        /// lowercase hyphenated form, and a string ID is returned unchanged. Returns null for a
        /// null ID or for any kind not handled below.
        /// </summary>
        static string GetActorIdString(ActorId actorId)
        {
            // A null ID gives a null string, which matches the null ActorID that FromActorInfo
            // sets in the same case.
            if (actorId == null) { return null; }
            switch (actorId.Kind)
            {
                case ActorIdKind.Long:
                    // Formats with the current culture, so a negative ID uses that culture's
                    // negative sign.
                    return actorId.GetLongId().ToString();

                case ActorIdKind.Guid:
                    return actorId.GetGuidId().ToString("D"); // GUID as 32 digits separated by hyphens, so "D"

                case ActorIdKind.String:
                    return actorId.GetStringId();
            }
            // Reached only for a kind outside the cases above. The caller gets null here rather
            // than an exception.
            return null;
        }

        /// <summary>
        /// Null when the source ActorInformation had no ActorId.
        /// </summary>
        public SfActorId ActorID { get; set; }

        /// <summary>
        /// Null whenever ActorID is null, and also when the kind is not Long, Guid or String.
        /// </summary>
        public string ActorIdString { get;set; }

        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Members take the implicit values 0, 1 and 2 in declaration order. FromActorInfo depends on
    /// these numbers through its cast, so inserting or reordering members changes the mapping.
    /// </summary>
    public enum SfActorIdKind
    {
        /// <summary>
        /// The kind of an ActorId without any identifier. 
        /// This means that the ActorId is a wrapper around Int64 value
        /// </summary>
        Long,

        /// <summary>
        /// The kind of an ActorId with a Guid identifier. 
        /// This means that the ActorId is a wrapper around a Guid value.
        /// </summary>
        Guid,

        /// <summary>
        /// The kind of an ActorId with a String identifier. 
        /// This means that the ActorId is a wrapper around a String value.
        /// </summary>
        String,
    }

    /// <summary>
    /// When built by SfActorInfo.FromActorInfo, Kind tells which of the three nullable values is
    /// filled. Branch on Kind rather than testing which field is non-null.
    /// </summary>
    public class SfActorId
    {
        /// <summary>
        /// Gets a value indicating which kind of ID the ActorId is using. 
        /// The Kind indicates whether the ActorId has no identifiers, a Guid identifier, or a String identifier.
        /// </summary>
        public SfActorIdKind Kind { get; set; }

        /// <summary>
        /// Gets the Guid value inside this ActorId.
        /// If this ActorId does not have a Guid identifier, the value is null.
        /// </summary>
        public Guid? GuidID { get; set; }

        /// <summary>
        /// Gets the Int64 value inside this ActorId.
        /// If this ActorId does not have an Int64 identifier, the value is null.
        /// </summary>
        public long? LongID { get; set; }

        /// <summary>
        /// Gets the String value inside this ActorId.
        /// If this ActorId does not have a String identifier, the value is null.
        /// </summary>
        public string StringID { get; set; }
    }


    /// <summary>
    /// ActorInterfaces starts as null, not as an empty list.
    /// </summary>
    public class SfActorDefinition
    {
        public string ActorID { get; set; }
        public List<string> ActorInterfaces { get; set; }

        public string ActorServiceName { get; set; }

        public bool IsRemindable {get;set;}

        public string StatePersistence { get; set; }


    }

    /// <summary>
    /// Invalid is 0, so an unset ServiceKind reads as Invalid.
    /// </summary>
    public enum SfServiceKind
    {
        /// <summary>
        /// Invalid service kind.
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Stateless service that does not store state in reliable collections.
        /// </summary>
        Stateless = 1,

        /// <summary>
        /// Stateful service. This service can store state in reliable collections.
        /// </summary>
        Stateful = 2,
    }

    public enum SfApplicationStatus
    {
        /// <summary>
        /// Indicates that the status of the application is invalid. 
        /// This value is not used.
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Indicates that the application is ready for other operations.
        /// </summary>
        Ready = 1,

        /// <summary>
        /// Indicates that an upgrade of the application is in progress.
        /// </summary>
        Upgrading = 2,

        /// <summary>
        /// Indicates that an creation of the application is in progress.
        /// </summary>
        Creating = 3,

        /// <summary>
        /// Indicates that an deletion of the application is in progress.
        /// </summary>
        Deleting = 4,

        /// <summary>
        /// Indicates that an creation or deletion of the application has failed. 
        /// This is a failure-terminal state.
        /// </summary>
        Failed = 5,
    }

    /// <summary>
    /// Unknown is 0, so an unset ServiceStatus reads as Unknown, not Active.
    /// </summary>
    public enum SfServiceStatus
    {
        /// <summary>
        /// Indicates the state of the service is unknown.
        /// This is not a valid service status; 
        /// this value is returned if the service cannot be queried for its status at the time the query was made. 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Indicates that the service is active.
        /// </summary>
        Active = 1,

        /// <summary>
        /// Indicates that the service is currently being upgraded to a new version.
        /// </summary>
        Upgrading = 2,

        /// <summary>
        /// Indicates that the service is in the process of being deleted.
        /// </summary>
        Deleting = 3,

        /// <summary>
        /// Indicated that the service is in the process of being created.
        /// </summary>
        Creating = 4,

        /// <summary>
        /// Indicates that the service has failed. 
        /// 
        /// This is a terminal state such that no further updates will be sent for this service. 
        /// Lifecycle should not transition to this state unless directed by the user.
        /// </summary>
        Failed = 5,
    }

    /// <summary>
    /// A new instance reports ApplicationStatus Invalid and HealthState Invalid until both are set,
    /// because both enums give those members the value 0.
    /// </summary>
    public class SfApplicationInfo
    {
        public string ApplicationName { get; set; }

        public string ApplicationTypeName { get; set; }

        public string ApplicationTypeVersion { get; set; }

        public SfApplicationStatus ApplicationStatus { get; set; }

        public SfHealthState HealthState { get; set; }

    }
    /// <summary>
    /// By default ServiceKind and HealthState are Invalid, ServiceStatus is Unknown and ServiceName
    /// is null.
    /// </summary>
    public class SfServiceInfo
    {
        ///
        /// The kind of service (Stateless or Stateful).
        ///
        public SfServiceKind ServiceKind { get; set; }

        ///
        /// Gets the uniform resource identifier of the service.
        ///
        public Uri ServiceName { get; set; }

        ///
        /// Gets the name of the service type as specified in the service manifest.
        ///
        public string ServiceTypeName { get; set; }

        ///
        /// Gets the version of the service manifest.
        ///
        public string ServiceManifestVersion { get; set; }

        ///
        /// Gets the health state of a Service Fabric entity such as Cluster, Node, Application, Service, Partition, Replica, etc.
        ///
        public SfHealthState HealthState { get; set; }

        ///
        /// Gets the status of the service.
        ///
        public SfServiceStatus ServiceStatus { get; set; }
    }

    /// <summary>
    /// ServiceUri is a plain string here, unlike the Uri in SfServiceInfo, so setting it performs
    /// no URI parsing.
    /// </summary>
    public class SfNodeHostServiceInfo
    {
        ///
        /// Gets the uniform resource identifier of the service.
        ///
        public string ServiceUri { get; set; }

        ///
        /// Gets the name of the service type as specified in the service manifest.
        ///
        public string ServiceTypeName { get; set; }

        ///
        /// Gets the version of the service manifest.
        ///
        public string ServiceManifestVersion { get; set; }

        ///
        /// Gets the health state of a Service Fabric entity such as Cluster, Node, Application, Service, Partition, Replica, etc.
        ///
        public SfHealthState HealthState { get; set; }

        ///
        /// Gets the status of the service.
        ///
        public SfServiceStatus ServiceStatus { get; set; }
    }

    /// <summary>
    /// Both properties start null. Nothing here requires them to be set together.
    /// </summary>
    public class SfNodeHostState
    {
        public SfNodeHostServiceInfo SfServiceInfo { get; set; }

        public SolviLix.Platform.Common.Services.HostServiceInfo HostNodeRegistration { get; set; }
    }

    public enum SfServicePartitionKind
    {
        /// <summary>
        /// Indicates an invalid partition scheme. This value is not used.
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Indicates that the service has a single partition, 
        /// and is a System.Fabric.Query.SingletonPartitionInformation object.
        /// </summary>
        Singleton = 1,

        /// <summary>
        /// Indicates the partition is based on int64 ranges, and is a System.Fabric.Query.Int64RangePartitionInformation object.
        /// The partition has low key and high key represented by System.Int64. 
        /// In this scheme, we specify a range with a LowKey and HighKey for each partition. 
        /// Multiple partitions cannot have overlapping partition ranges. 
        /// All the keys (integer value) that fall in that range will be included in the partition. 
        /// For example, in a five-partition setup, the keys can be 0-99, 100-799, 800-8000, 8001-64000, and 64000-99999.
        ///
        /// By default, the high key is exclusive. 
        /// If a high key is inclusive, all keys in the range to and including High Key will be considered to belong to that partition.
        /// </summary>
        Int64Range = 2,

        /// <summary>
        /// Indicates the partition is based on string names and is a System.Fabric.Query.NamedPartitionInformation object. 
        /// The number of partitions is set by the user and it is specified by using names for each partition. 
        /// For example, if your application tracks data by city, you might create partitions for Seattle, Dallas, New York, Chicago, and so on. 
        /// </summary>
        Named = 3,
    }

    public enum SfServicePartitionStatus
    {
        /// <summary>
        /// Indicates an invalid service status. This value is not used.
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Indicates that the partition is ready. 
        /// This means that for a stateless service partition there is at least one instance that is up, 
        /// and for a stateful service partition the number of ready replicas is greater than or equal to the min replica set size.
        /// </summary>
        Ready = 1,

        /// <summary>
        /// Indicates that the partition is not ready. 
        /// This status is returned when none of the other states apply.
        /// </summary>
        NotReady = 2,

        /// <summary>
        /// Indicates that the partition is in quorum loss.
        /// This means that number of replicas that are up and participating in a replica set is less than min replica set size for that partition.
        /// Only returned for partitions of stateful services.
        /// </summary>
        InQuorumLoss = 3,

        /// <summary>
        /// Indicates that the partition is undergoing reconfiguration of its replica sets. 
        /// This can happen due to failover, upgrade, load balancing, or addition or removal of replicas from the replica set.
        /// </summary>
        Reconfiguring = 4,

        /// <summary>
        /// Indicates that the service partition is being deleted.
        /// </summary>
        Deleting = 5,
    }

    /// <summary>
    /// Id and Kind are nullable, so an absent value stays distinct from Guid.Empty or Invalid. The
    /// non-nullable enum properties default to Invalid.
    /// </summary>
    public class SfPartitionInfo
    {
        ///
        /// Gets the kind of service (Stateless or Stateful).
        ///
        public SfServiceKind ServiceKind { get; set; }

        ///
        /// Health state of the service partition.
        ///
        public SfHealthState HealthState { get; set; }

        ///
        /// An internal ID used by Service Fabric to uniquely identify a partition.
        /// This is a randomly generated GUID when the service was created. 
        /// The partition ID is unique and does not change for the lifetime of the service. 
        /// If the same service was deleted and recreated the IDs of its partitions would be different.
        ///
        public Guid? Id { get; set; }

        ///
        /// Describes how the service is partitioned.
        ///
        public SfServicePartitionKind? Kind { get; set; }

        ///
        /// Current state of the service partition.
        ///
        public SfServicePartitionStatus PartitionStatus { get; set; }

        ///
        /// The Service Partition Key for invoking the actor/service of this partition.
        ///
        public string PartitionKey { get; set; }

        ///
        /// Gets the name of the service that the partition belongs to.
        ///
        public String ServiceName { get; set; }
    }

}
