namespace System {
	/// <summary>
	/// Empty marker type with no state.
	/// </summary>
	public class TableInterpolationValues {
	}
}
