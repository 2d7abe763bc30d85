/*
 * Uniform result wrapper for manager operations, holding a Failed flag, a message, an error list
 * and an optional payload, built through the static Success and Failure factories.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Fabric;
using System.Linq;

namespace SolviLix.Platform.WebManager.Contract
{
	public class OperationResponse
	{
		public object Data { get; set; }
		public bool Failed { get; set; }
		public string Message { get; set; }
		/// <summary>
		/// Starts as an empty list, but Failure called without errors sets it to null.
		/// </summary>
		public List<string> Errors { get; set; } = new List<string>();

		public static OperationResponse Failure(string message, IEnumerable<string> errors = null)
		{
			return new OperationResponse
			{
				Failed = true,
				Message = message,
				Errors = errors != null ? errors.ToList() : null
			};
		}

		public static OperationResponse Failure(IEnumerable<string> errors)
		{
			return Failure((string)null, errors);
		}
		/// <summary>
		/// Message comes from the innermost exception, and Errors lists every inner message from
		/// the outer side inward. For A wrapping B wrapping C, Errors is [B, C] and Message is C's
		/// message.
		/// </summary>
		public static OperationResponse Failure(Exception ex)
		{
			var errors = new List<string>();

			var inner = ex?.InnerException;
			while (inner != null)
			{
				errors.Add(inner.Message);
				inner = inner.InnerException;
			}

			return Failure(ex.GetBaseException().Message, errors);
		}

		public static OperationResponse Success(object data = null)
		{
			return new OperationResponse()
			{
				Failed = false,
				Data = data
			};
		}
	}
}
