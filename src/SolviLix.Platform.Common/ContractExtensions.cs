/*
 * Small JSON helpers built on Newtonsoft.Json, including a length-capped variant the event sources
 * use for log payloads, plus the Int64 partition key of a string; ActorDefinition is a plain
 * settings holder.
 */
using System.Collections.Generic;
using Microsoft.ServiceFabric.Actors;
using Newtonsoft.Json;

namespace SolviLix.Platform.Common
{
    public static class ContractExtensions
    {
        public const int DefaultStringContractLength = 4000;

        public static string ToStringContract(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static string ToLimitedStringContract(this object obj, int maxLength = DefaultStringContractLength)
        {
            var str = obj.ToStringContract();
            // The cap counts characters of the JSON text, so a 4500-character result keeps its
            // first 4000 and is then no longer valid JSON.
            return str.Length <= maxLength ? str : str.Substring(0, maxLength);
        }

        public static T Deserialize<T>(this string str)
        {
            return JsonConvert.DeserializeObject<T>(str);
        }

        /// <summary>
        /// Int64 partition key of a string (e.g. a listening service uri), computed as for an ActorId with that string.
        /// </summary>
        public static long ToPartitionKey(this string str, bool caseSensitive)
        {
            // With caseSensitive false the string is lower-cased first, so "Svc" and "svc" get the
            // same key.
            return new ActorId(caseSensitive ? str : str.ToLowerInvariant()).GetPartitionKey();
        }
    }

    public class ActorDefinition
    {
        public List<string> ActorInterfaces { get; set; }

        public string ActorServiceName { get; set; }

        public bool IsRemindable { get; set; }

        public string StatePersistence { get; set; }
    }
}
