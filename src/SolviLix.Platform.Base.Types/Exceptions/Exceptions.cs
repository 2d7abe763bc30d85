/*
 * Defines the platform's exception types, each with the four standard exception constructors,
 * including the protected one used for serialization. The exceptions for backup or restore
 * failures and for script execution derive from SolviLixUserReadableException, so one catch of
 * that base type handles both. The general, relationship-exists and service-not-found exceptions
 * derive directly from Exception and are therefore not caught by that handler.
 */
using System;
using System.Runtime.Serialization;

namespace SolviLix.Platform.Base.Types.Exceptions
{
    /// <summary>
    /// The attribute works together with the protected serialization constructor so the exception
    /// can pass through binary serialization; a new subclass needs both to keep that ability.
    /// </summary>
    [Serializable()]
    public class SolviLixUserReadableException : Exception
    {
        public SolviLixUserReadableException() : base() { }
        public SolviLixUserReadableException(string message) : base(message) { }
        /// <summary>
        /// Passing the inner exception keeps the original failure and its stack trace reachable
        /// when one error is wrapped in another.
        /// </summary>
        public SolviLixUserReadableException(string message, Exception innerException) : base (message, innerException) { }
        /// <summary>
        /// The serializer calls this when rebuilding the exception, and handing info and context to
        /// the base restores the message and inner exception.
        /// </summary>
        protected SolviLixUserReadableException(SerializationInfo info, StreamingContext context) : base (info, context) { }
    }

    [Serializable()]
    public class SolviLixBackupRestoreException : SolviLixUserReadableException
    {
        public SolviLixBackupRestoreException() : base() { }
        public SolviLixBackupRestoreException(string message) : base(message) { }
        public SolviLixBackupRestoreException(string message, Exception innerException) : base(message, innerException) { }
        protected SolviLixBackupRestoreException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable()]
    public class SolviLixGeneralException : Exception
    {
        public SolviLixGeneralException() : base() { }
        public SolviLixGeneralException(string message) : base(message) { }
        public SolviLixGeneralException(string message, Exception innerException) : base(message, innerException) { }
        protected SolviLixGeneralException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable()]
    public class SolviLixRelationshipExistsException : Exception
    {
        public SolviLixRelationshipExistsException() : base() { }
        public SolviLixRelationshipExistsException(string message) : base(message) { }
        public SolviLixRelationshipExistsException(string message, Exception innerException) : base(message, innerException) { }
        protected SolviLixRelationshipExistsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable()]
    public class SolviLixServiceNotFoundException : Exception
    {
        public SolviLixServiceNotFoundException() : base() { }
        public SolviLixServiceNotFoundException(string message) : base(message) { }
        public SolviLixServiceNotFoundException(string message, Exception innerException) : base(message, innerException) { }
        protected SolviLixServiceNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable()]
    public class SolviLixScriptExecutionException : SolviLixUserReadableException
    {
        public SolviLixScriptExecutionException() : base() { }
        public SolviLixScriptExecutionException(string message) : base(message) { }
        public SolviLixScriptExecutionException(string message, Exception innerException) : base(message, innerException) { }
        protected SolviLixScriptExecutionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
