using System;

namespace Utils
{
	// Two / three values handed to a picker as its userData (value and default, …).
	public class Pair<T1, T2> : Tuple<T1, T2>
	{
		public Pair(T1 item1, T2 item2) : base(item1, item2) { }
	}

	public class Triplet<T1, T2, T3> : Tuple<T1, T2, T3>
	{
		public Triplet(T1 item1, T2 item2, T3 item3) : base(item1, item2, item3) { }
	}
}
