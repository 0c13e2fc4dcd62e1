/*
 * Wraps a single link status value, such as up, down or terminated, which is set at construction
 * and read-only afterwards.
 */
namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkMasterStatusEventArgs
	{
		public enum BrilavikLinkMasterStatus { UNKOWN, UP, DOWN, TERMINATED, TERMINATE_FAIL}

		private BrilavikLinkMasterStatus status;
		public BrilavikLinkMasterStatus Status { get { return status; } }

		public BrilavikLinkMasterStatusEventArgs( BrilavikLinkMasterStatus status)
		{
			this.status = status;

		}
	}
}
