/*
 * Merges a local sequence with a remote list for the same type into one list of at most `limit`
 * distinct entries, choosing between the two current heads with the subclass's `Compare` and
 * skipping entries rejected by `ValidityCheck`. Subclasses fill `RemoteLists`, supply ordering and
 * item names, and react when the remote side runs out. For the "search" type, `SetSearch` must run
 * first, because it sets the query tokens and base type that validity checking reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.CloudClient;

namespace Garvivo.Processing;

public abstract class BaseListGenerator
{
	protected Guid CurrentSearchGuid { get; private set; }

	public string CurrentSearchQuery { get; private set; }

	public string CurrentSearchBaseType { get; private set; }
	
	private IEnumerable<string> _stemmedSearchTerms = new List<string>();

	protected virtual void SetSearch(string type, string query)
	{
		CurrentSearchGuid = Guid.NewGuid();
		CurrentSearchBaseType = type;
		// We don't apply the dictionary because it just muddies things when we have do things like handle English verb conjugations.
		_stemmedSearchTerms = Tokenizer.Tokenize(query, false);
		CurrentSearchQuery = query;
	}

	protected List<string> GenerateList(string type, IEnumerable<string> localList, int limit)
	{
		// Throws `KeyNotFoundException` when no remote list was stored for this type.
		var sortedRemote = RemoteLists[type];

		var remote = sortedRemote.GetEnumerator() as IEnumerator<string>;
		if (!remote.MoveNext())
		{
			remote = null;
		}

		var local = localList.GetEnumerator();
		if (!local.MoveNext())
		{
			local=null;
		}

		var depleted = false;

		var newList = new List<string>();

		while (true)
		{
			// Skips entries already emitted or failing validation; `newList.Contains` scans the
			// whole output list on each check.
			while (local!=null && (newList.Contains(local.Current) || !ValidityCheck(type, true, local.Current)))
			{
				if (!local.MoveNext())
				{
					local=null;
				}
			}
	
			while (remote!=null && (newList.Contains(remote.Current) || !ValidityCheck(type, false, remote.Current)))
			{
				if (!remote.MoveNext())
				{
					remote=null;
				}
			}

			if (local == null && remote == null)
			{
				depleted = true;
				break;
			}
			// Only remote entries remain, so they are copied in remote order.
			if (local == null)
			{
				newList.Add(remote.Current);
				if (!remote.MoveNext()) remote=null;
			}
			else if (remote == null)
			{
				// Depletion is flagged here too: an item was taken while the remote side was
				// already empty.
				depleted = true;
				newList.Add(local.Current);
				if (!local.MoveNext()) local=null;
			}
			else
			{
				var localCurrent = local.Current;
				var remoteCurrent = remote.Current;
				// A true result puts the local head first; with alphabetical ordering, local [a,
				// c] and remote [b] yield a, b, c.
				if (Compare(type, localCurrent, remoteCurrent))
				{
					newList.Add(localCurrent);
					if (!local.MoveNext()) local=null;
				}
				else
				{
					newList.Add(remoteCurrent);
					if (!remote.MoveNext()) remote=null;
				}
			}
			// The check follows the add, so a `limit` of zero or less still yields one item.
			if (newList.Count >= limit) break;
		}

		if (depleted)
		{
			RemoteResultsDepleted(type);
		}

		return newList;
	}

	protected virtual bool ValidityCheck(string type, bool local, string item)
	{
		if (type == "search")
		{
			// Name tokens are built with the dictionary flag enabled, while the query tokens are
			// built without it.
			var nameTokens = Tokenizer.Tokenize(GetItemName(item), true);
			
			// Only continue the base validity check if the search tokens are all present in the name.
			if (!_stemmedSearchTerms.All(token => nameTokens.Contains(token)))
			{
				return false;
			}
	
			// A search item that contains every query token is then checked by the base type's own
			// rule; this base version accepts any type other than "search".
			return ValidityCheck(CurrentSearchBaseType, local, item);
		}

		return true;
	}

	protected abstract bool Compare(string type, string a, string b);

	protected abstract void RemoteResultsDepleted(string type);

	protected abstract string GetItemName(string item);
	
	protected Dictionary<string,List<string>> RemoteLists = [];
}
