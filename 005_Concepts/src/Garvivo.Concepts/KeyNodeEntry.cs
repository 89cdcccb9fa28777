/*
 * Pairs a key node with a settable radius.
 */
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts;

public class KeyNodeEntry 
{
	public readonly IKeyNode Node;
	public KeyNodeEntry(IKeyNode node)
	{
		Node = node;
	}

	public float Radius { get; set; }
}
