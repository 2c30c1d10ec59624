using System.Collections.Generic;
using Utils.Controls;

namespace TaskProcessor.Communicator
{
	// A node of the settings editor tree: a named page of property items and its sub-pages
	public class PrEdNode
	{
		public string name;
		public PropertyItemList pil;
		public List<PrEdNode> nodes = new List<PrEdNode>();

		public PrEdNode Add(string name, PropertyItemList pil)
		{
			var node = new PrEdNode { name = name, pil = pil };
			nodes.Add(node);
			return node;
		}
	}
}
