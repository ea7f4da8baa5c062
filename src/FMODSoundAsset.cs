/*
 * Serializable handle to an FMOD Studio event, stored as a GUID string that is parsed once on
 * first use and then cached. The TryPlay overloads share TryGetInstance, which creates the
 * instance, sets the CutScenes parameter, attaches it to a GameObject and applies pitch. Overloads
 * with an out parameter hand the live instance to the caller; the others release it right after
 * start so FMOD frees it when it ends.
 */
using FMODUnity;
using System;
using UnityEngine;

[Serializable]
public struct FMODSoundAsset : IEquatable<FMODSoundAsset>
{
	public string eventPath; // Only exists for the dev's benefit, and so the same person can code different objects to point to the same sound asset
	[SerializeField] string _eventGuidStr;
	Guid? _eventGuid;
	public Guid EventGuid
	{
		get
		{
			if (!_eventGuid.HasValue)
			{
				// An empty string yields Guid.Empty, making IsValid false; a malformed string
				// makes the Guid constructor throw.
				_eventGuid = string.IsNullOrEmpty(_eventGuidStr) ? Guid.Empty : new Guid(_eventGuidStr);
			}

			return _eventGuid.Value;
		}
		private set
		{
			if (_eventGuid != value)
			{
				_eventGuid = value;
				// Keeps the serialized string in step so the new GUID survives serialization.
				_eventGuidStr = _eventGuid.ToString();
			}
		}
	}

	public bool IsValid { get => EventGuid != Guid.Empty; }

	public bool TryPlay(out FMOD.Studio.EventInstance instance, float pitch = float.NegativeInfinity, GameObject attachedGO = null)
	{
		if (TryGetInstance(out instance, pitch, attachedGO))
		{
			instance.start();
			return true;
		}

		return false;
	}

	public bool TryPlay(out FMOD.Studio.EventInstance instance, Vector3 position, float pitch = float.NegativeInfinity, GameObject attachedGO = null)
	{
		if (TryGetInstance(out instance, pitch, attachedGO))
		{
			instance.set3DAttributes(position.To3DAttributes());
			instance.start();
			return true;
		}

		return false;
	}



	public bool TryPlay(float pitch = float.NegativeInfinity, GameObject attachedGO = null)
	{
		if (TryGetInstance(out var instance, pitch, attachedGO))
		{
			instance.start();
			instance.release();
			return true;
		}

		return false;
	}

	public bool TryPlay(Vector3 position, float pitch = float.NegativeInfinity, GameObject attachedGO = null)
	{
		if (TryGetInstance(out var instance, pitch, attachedGO))
		{
			instance.set3DAttributes(position.To3DAttributes());
			instance.start();
			instance.release();
			return true;
		}

		return false;
	}

	private bool TryGetInstance(out FMOD.Studio.EventInstance instance, float pitch = float.NegativeInfinity, GameObject attachedGO = null)
	{
		if (IsValid)
		{
			instance = RuntimeManager.CreateInstance(EventGuid);

			// CutScenes is set to 1 when CM.ExistsAndIsPlaying() returns true, otherwise 0.
			instance.setParameterByName(EventParameter.CutScenes.ToString(), CM.ExistsAndIsPlaying() ? 1 : 0);

			if (attachedGO != null)
			{
				RuntimeManager.AttachInstanceToGameObject(instance, attachedGO.transform, attachedGO.GetComponent<Rigidbody>());
			}

			// NegativeInfinity is the sentinel for leaving the event's own pitch unchanged.
			if(pitch != float.NegativeInfinity)
			{
				instance.setPitch(pitch);
			}

			return true;
		}

		instance = default;
		return false;
	}

	public bool TrySetGUID(Guid newGUID)
	{
		if (newGUID == Guid.Empty) 
		{
			return false; 
		}

		EventGuid = newGUID;

		return true;
	}

	bool IEquatable<FMODSoundAsset>.Equals(FMODSoundAsset other)
	{
		return this == other;
	}

	/// <summary>
	/// Equality compares only EventGuid; eventPath is ignored.
	/// </summary>
	public static bool operator ==(FMODSoundAsset lhs, FMODSoundAsset rhs)
	{
		return lhs.EventGuid == rhs.EventGuid;
	}

	public static bool operator !=(FMODSoundAsset lhs, FMODSoundAsset rhs)
	{
		return lhs.EventGuid != rhs.EventGuid;
	}
}
