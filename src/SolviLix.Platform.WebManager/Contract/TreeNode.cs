/*
 * Recursive tree node carrying a label, type, payload, application name, request-failure flag and
 * status, with its children as nested nodes.
 */
using System.Collections.Generic;

namespace SolviLix.Platform.WebManager.Contract
{
	public class TreeNode
	{
		public string Label { get; set; }
		public object Data { get; set; }
		public string Type { get; set; }
		public bool RequestFailed { get; set; }
		public object ObjectStatus { get; set; }
		public List<TreeNode> Children { get; set; }
		public string ApplicationName { get; set; }
	}
}
