/*
 * Holds one cash movement: its kind, integer amount, reason, time and the user who made it.
 */
using System;

namespace PrintServerV2.CL
{
	public class ClassCashFlow
	{
		public string id { get; set; }

		public string type { get; set; }

		public int total { get; set; }

		public string reason { get; set; }

		public DateTime created_at { get; set; }

		public ClassUser user { get; set; }
	}
}
