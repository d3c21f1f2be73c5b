/*
 * Two plain data holders: a request naming a view, the target elements (by numeric id), an
 * operation and end or extent options, and a result of change and skip counts.
 */
namespace FenbeVel
{
	public class ChangeBubbleGridRequest
	{
		public long ViewId { get; set; }
		/// <summary>
		/// Has no initializer, so it stays null until a caller sets it.
		/// </summary>
		public long[] ElementIds { get; set; }
		public ChangeBubbleGridOperation Operation { get; set; }
		public DatumEndChoice BubbleTarget { get; set; }
		/// <summary>
		/// Both end toggles, the Both extent choice and Target2D start switched on, so a request
		/// that only sets the ids and the operation keeps those defaults.
		/// </summary>
		public bool ToggleEnd0 { get; set; } = true;
		public bool ToggleEnd1 { get; set; } = true;
		public DatumEndChoice ExtentEnds { get; set; } = DatumEndChoice.Both;
		public bool Target2D { get; set; } = true;
	}

	public class ChangeBubbleGridResult
	{
		public int ChangedElements { get; set; }
		public int ChangedEnds { get; set; }
		public int SkippedElements { get; set; }
	}
}
