/*
 * Value-type identifier stamped from static counters. Initialize records the current reset
 * iteration and the next sequential number, and ResetIDs restarts numbering from 0 under a new
 * iteration.
 */
using UnityEngine;

public struct ID
{
	public uint ResetIteration { get; private set; }
	public ulong UniqueId { get; private set; }

	private static uint resetCount = 0;
	private static ulong idCount = 0;

	public static uint ResetCount => resetCount;
	public static ulong IDCount => idCount;

	public static void ResetIDs()
	{
		Util.ConditionalDebugLog("Resetting ID system, IDs will now count from 0", null);
		resetCount += 1;
		idCount = 0;
	}

	public ID Initialize()
	{
		ResetIteration = resetCount;
		UniqueId = idCount;
		idCount++;

		return this;
	}

	public override int GetHashCode()
	{
		return UniqueId.GetHashCode();
	}

	/// <summary>
	/// Only UniqueId is compared, so IDs from different reset iterations with the same number are
	/// equal.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (obj is ID)
		{
			var other = (ID)obj;
			return other.UniqueId == this.UniqueId;
		}
		return false;
	}

	public static bool operator ==(ID a, ID b)
	{
		return a.UniqueId == b.UniqueId;
	}

	public static bool operator !=(ID a, ID b)
	{
		return a.UniqueId != b.UniqueId;
	}
}
