/*
 * Carries an operation outcome: OK and Cancel are shared instances without an exception, and
 * Failure wraps one; the private constructor allows no other combination.
 */
using System;

namespace ObbeNia.LeProt
{
	public struct LeProtResult
	{
		public static LeProtResult Failure(Exception ex) => new LeProtResult(LeProtResultStatus.Failed, ex);

        public static LeProtResult OK { get; } = new LeProtResult(LeProtResultStatus.Ok, null);

        public static LeProtResult Cancel { get; } = new LeProtResult(LeProtResultStatus.Cancelled, null);

        public LeProtResultStatus Status { get; }

		public Exception Exception { get; }

		private LeProtResult(LeProtResultStatus status, Exception ex)
		{
			Status = status;
			Exception = ex;
		}
	}
}
