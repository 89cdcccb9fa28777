/*
 * Collects the single thorts and the groups that take part in a path drag, together with a step
 * count.
 */
using System.Collections.Generic;

namespace Garvivo.Concepts;

public sealed class PathDragMembers
{
	public readonly List<MeltetixGroup> Groups = new();
	public int Steps;
	public readonly List<MeltetixArrangementData> Thorts = new();

	/// <summary>
	/// Returns the single thorts followed by each group's thorts, skipping any already present.
	/// Duplicates already inside Thorts are kept.
	/// </summary>
	public List<MeltetixArrangementData> AllThorts()
	{
		List<MeltetixArrangementData> result = new(Thorts);
		foreach (MeltetixGroup g in Groups)
		{
			foreach (MeltetixArrangementData t in g.Thorts)
			{
				if (!result.Contains(t))
					result.Add(t);
			}
		}
		return result;
	}
}
