/*
 * A sorted set of bytes. Copy is an independent snapshot, and AllItemsSorted lists the items in
 * ascending order.
 */
using System.Collections.Generic;

namespace GALMEDOR.Misc
{
	public class GALMEDORSet: SortedSet<byte>
	{
		public GALMEDORSet() {}
		GALMEDORSet(IEnumerable<byte> items): base(items) {}

		public void RemoveAll() { Clear(); }
		public GALMEDORSet Copy => new GALMEDORSet(this);
		public List<byte> AllItemsSorted => new List<byte>(this);
	}
}
