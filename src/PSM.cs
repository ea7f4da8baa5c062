/*
 * Keeps one scene-wide particle manager that hands out pooled ParticlePrefab instances by
 * ParticleType. OnLMAwake maps each type to its list index, registers the singleton and starts a
 * coroutine. That coroutine creates one pool per prefab, waiting on each until its initial
 * instances exist. Play, PlayAt and Get take an instance from the matching pool. A delayed play is
 * queued as a timed entry that Update fires when its timer ends. Looping entries are timed the
 * same way and stopped on expiry. StartLevel and Cleanup switch how pools handle instances beyond
 * their size.
 */
using Syvebex.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PSM : MonoBehaviour
{
	private static PSM _inst;

	/// <summary>
	/// Reading before OnLMAwake, or after OnDestroy, throws. IsInit checks without throwing.
	/// </summary>
	public static PSM Inst
	{
		get
		{
			if (_inst == null)
			{
				throw new InvalidOperationException("Particle system controller not initialized.");
			}
			return _inst;
		}
		// Clearing to null is always allowed. Setting a second non-null instance while one is
		// registered throws.
		private set
		{
			if (_inst != null && value != null)
			{
				throw new InvalidOperationException("More than one particle system controller initialized.");
			}
			_inst = value;
		}
	}

	public static bool IsInit()
	{
		return _inst != null;
	}

	private List<ParticlePrefab> particlePrefabs;

	private bool paused;
	private GameObject prefabPoolParent;
	private ParticlePrefabPool[] particlePrefabPools;
	/// <summary>
	/// When two prefabs share a type, only the first index is recorded and the second is logged.
	/// </summary>
	private readonly Dictionary<ParticleType, int> indexByType = new Dictionary<ParticleType, int>();
	public bool AllPoolsLoaded { get; private set; }
	public int LoadedPoolCount { get; private set; }
	public int TotalPoolCount => particlePrefabPools.Length;
	private PoolUpdateRunner updateRunner;
	private Routine initRoutine = new Routine();
	/// <summary>
	/// Sum of maxNum over every pool created; it sizes particlesToDisable.
	/// </summary>
	private uint totalPossibleParticles;

	/// <summary>
	/// Exists only after SetupParticleSystems finishes, so StopAll needs setup to be complete.
	/// </summary>
	private ConstArray<ParticlePrefab> particlesToDisable;

	/// <summary>
	/// Shared by delayed plays (stopOnFinish false) and timed loops (stopOnFinish true).
	/// </summary>
	private struct TimedParticle
	{
		public ParticlePrefab particlePrefab;
		public AnimValue<float> lifetime;
		public bool stopOnFinish;

		public bool Update()
		{
			// The struct is read from its list as a copy. Because lifetime is a reference-type
			// object, advancing it here still advances the stored entry.
			AnimValue<float>.Update(lifetime);
			if (!lifetime.IsAnimating)
			{
				if (stopOnFinish)
				{
					particlePrefab.StopParticles(-1.0f, false, particlePrefab.duration);
				}
				return false;
			}
			return true;
		}
	};

	List<TimedParticle> liveLoopingParticles = new List<TimedParticle>();
	List<TimedParticle> delayedParticles = new List<TimedParticle>();

	[SerializeField] private CachedParticle cachedParticles;

	/// <summary>
	/// The singleton is set before the coroutine starts, so callers can reach Inst while pools are
	/// still loading. Checking AllPoolsLoaded or LoadedPoolCount shows progress.
	/// </summary>
	public WaitWhile OnLMAwake()
	{
		// CREATE PARTICLE POOLS
		prefabPoolParent = new GameObject("PP_Parent");
		prefabPoolParent.transform.SetParent(transform);

		particlePrefabs = cachedParticles.particlePrefabs;

		for (int i = 0; i < particlePrefabs.Count; i++)
		{
			ParticleType particleType = particlePrefabs[i].particleType;

			if (indexByType.ContainsKey(particleType))
			{
				Debug.LogError(string.Format("Tried to add second instance of particle type {0}", particleType),
					particlePrefabs[i].gameObject);
			}
			else
			{
				indexByType.Add(particleType, i);
			}
		}

		updateRunner = prefabPoolParent.AddComponent<PoolUpdateRunner>();
		particlePrefabPools = new ParticlePrefabPool[particlePrefabs.Count];

		AllPoolsLoaded = false;

		Inst = this;
		return initRoutine.Start(SetupParticleSystems());
	}

	private void OnDestroy()
	{
		initRoutine.Stop();
		Inst = null;
	}

	/// <summary>
	/// While a level runs, pools keep instances beyond their size and suppress limit warnings.
	/// </summary>
	public void StartLevel()
	{
		foreach (ParticlePrefabPool particlePool in particlePrefabPools)
		{
			particlePool.destroyExcessInstances = false;
			particlePool.suppressLimitWarnings = true;
		}
	}

	/// <summary>
	/// Pending delayed and looping entries are deactivated rather than played or stopped.
	/// Afterwards the pools destroy their surplus instances again.
	/// </summary>
	public void Cleanup()
	{
		for (int i = delayedParticles.Count - 1; i >= 0; i--)
		{
			TimedParticle timedParticle = delayedParticles[i];
			delayedParticles.RemoveAt(i);

			timedParticle.particlePrefab.gameObject.SetActive(false);
			timedParticle.particlePrefab = null;
			timedParticle.lifetime = null;
		}
		delayedParticles.Clear();

		for (int i = liveLoopingParticles.Count - 1; i >= 0; i--)
		{
			TimedParticle timedParticle = liveLoopingParticles[i];
			liveLoopingParticles.RemoveAt(i);

			timedParticle.particlePrefab.gameObject.SetActive(false);
			timedParticle.particlePrefab = null;
			timedParticle.lifetime = null;
		}
		liveLoopingParticles.Clear();

		foreach (ParticlePrefabPool particlePool in particlePrefabPools)
		{
			particlePool.destroyExcessInstances = true;
			particlePool.ManuallyDestroyExcessInstances();
		}
	}

	public IEnumerator SetupParticleSystems()
	{
		totalPossibleParticles = 0;
		// Pools are created one at a time, and each is waited on for whole frames until
		// TotalInstCount reaches initialSize. For example, three prefabs needing 5, 0 and 2
		// instances each take as many frames as their pools need.
		for (int i = 0; i < particlePrefabs.Count; i++)
		{
			ParticlePrefabPool ppp = SetupPrefabPool(i);
			if (ppp == null)
			{
				Debug.LogError("Failed to setup pool for " + particlePrefabs[i].particleType);
				yield return null;
			}
			else
			{
				// Wait until the pool's initial instances have been created
				while (ppp.TotalInstCount < ppp.initialSize)
				{
					yield return null;
				}
			}

			// Counts every index handled, including one whose pool failed.
			++LoadedPoolCount;
		}
		AllPoolsLoaded = true;

		particlesToDisable = new ConstArray<ParticlePrefab>(totalPossibleParticles);
	}

	// Setup a particle system for a ParticlePrefab in the particle system controller's list
	private ParticlePrefabPool SetupPrefabPool(ParticleType particleType)
	{
		if (indexByType.TryGetValue(particleType, out int index))
		{
			return SetupPrefabPool(index);
		}
		else
		{
			Debug.LogError("This particle system controller does not contain the particle type " + particleType);
			return null;
		}
	}

	private ParticlePrefabPool SetupPrefabPool(int index)
	{
		// A pool already created for this index is returned as is, so it is never built twice.
		if (particlePrefabPools[index] != null)
		{
			return particlePrefabPools[index];
		}
		ParticlePrefab ppfab = particlePrefabs[index];

		ParticlePrefabPool ppp = prefabPoolParent.AddComponent<ParticlePrefabPool>();
		particlePrefabPools[index] = ppp;

		ppp.updateRunner = updateRunner;
		ppp.sourcePrefab = ppfab;
		ppp.initialSize = ppfab.intialNum;
		ppp.maxSize = ppfab.maxNum;
		ppp.destroyExcessInstances = false;
		ppp.Init();
		// Widened to uint before adding. For example, maxNum values 10 and 4 give 14.
		totalPossibleParticles += (uint)ppfab.maxNum;
		return ppp;
	}

	public ParticlePrefab Play(ParticleType particleType, Transform parent,
		float delay = 0)
	{
		if (particleType == ParticleType.None)
		{
			return null;
		}
		return Play(particleType, Vector3.zero, Quaternion.identity, Vector3.one, parent, false, delay);
	}

	public ParticlePrefab Play(ParticleType particleType, Vector3 localPosition,
		Quaternion localRotation, Vector3 localScale, Transform parent = null,
		bool clear = false, float delay = 0)
	{
		if (particleType == ParticleType.None)
		{
			return null;
		}
		// The local position is turned into world space before the pool places the instance. For
		// example, parent at (10,0,0) with no rotation or scale and local (1,0,0) gives (11,0,0).
		// Rotation and scale are then set as local values.
		Vector3 worldPosition = localPosition;
		if (parent != null)
		{
			worldPosition = parent.TransformPoint(worldPosition);
		}
		ParticlePrefab particlePrefab = Get(particleType, worldPosition, parent);
		Transform tr = particlePrefab.transform;

		tr.localRotation = localRotation;
		tr.localScale = localScale;

		if (clear)
		{
			particlePrefab.ClearParticles();
		}

		// The boolean result is ignored. If the same instance is already queued, it still plays
		// only once, at its first timer's end.
		if (delay > 0.0f)
		{
			TryAddDelayedParticle(particlePrefab, delay);
		}
		else
		{
			particlePrefab.PlayParticles();
		}

		return particlePrefab;
	}

	public ParticlePrefab PlayAt(ParticleType particleType, Vector3 position, bool clear = true,
		float delay = 0)
	{
		if (particleType == ParticleType.None)
		{
			return null;
		}
		ParticlePrefab particlePrefab = Get(particleType, position);

		if (clear)
		{
			particlePrefab.ClearParticles();
		}

		if (delay > 0.0f)
		{
			TryAddDelayedParticle(particlePrefab, delay);
		}
		else
		{
			particlePrefab.PlayParticles();
		}

		return particlePrefab;
	}

	public ParticlePrefab Get(ParticleType particleType, Vector3 worldPostion,
		Transform parent = null, bool active = true)
	{
		if (particleType == ParticleType.None)
		{
			return null;
		}
		return GetPool(particleType).Get(out _, worldPostion, parent, active);
	}

	/// <summary>
	/// Returns false, and keeps the existing timer, when this instance is already tracked. On
	/// expiry the entry stops the particles, passing the prefab's duration.
	/// </summary>
	public bool TryAddParticleToLiveLoopingUpdate(ParticlePrefab particlePrefab, float duration)
	{
		for (int i = 0; i < liveLoopingParticles.Count; ++i)
		{
			if (liveLoopingParticles[i].particlePrefab == particlePrefab)
			{
				return false;
			}
		}

		AnimValue<float> lifetime = new AnimValue<float>();
		lifetime.Play(duration, 0, duration, AnimValue<float>.Curve.Linear);

		TimedParticle particle = new TimedParticle()
		{
			particlePrefab = particlePrefab,
			lifetime = lifetime,
			stopOnFinish = true
		};
		liveLoopingParticles.Add(particle);
		return true;
	}

	private bool TryAddDelayedParticle(ParticlePrefab particlePrefab, float delay)
	{
		for (int i = 0; i < delayedParticles.Count; ++i)
		{
			if (delayedParticles[i].particlePrefab == particlePrefab)
			{
				return false;
			}
		}

		AnimValue<float> lifetime = new AnimValue<float>();
		lifetime.Play(delay, 0, delay, AnimValue<float>.Curve.Linear);

		TimedParticle particle = new TimedParticle()
		{
			particlePrefab = particlePrefab,
			lifetime = lifetime,
			stopOnFinish = false
		};
		delayedParticles.Add(particle);
		return true;
	}

	private void Update()
	{
		// Both lists run backwards so RemoveAt does not skip the next entry. A delayed particle
		// plays on the frame its timer ends.
		for (int i = liveLoopingParticles.Count - 1; i >= 0; --i)
		{
			if (!liveLoopingParticles[i].Update())
			{
				liveLoopingParticles.RemoveAt(i);
			}
		}
		for (int i = delayedParticles.Count - 1; i >= 0; --i)
		{
			if (!delayedParticles[i].Update())
			{
				delayedParticles[i].particlePrefab.PlayParticles();
				delayedParticles.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Pools are scanned in index order, so with duplicate types the lowest index wins. An unknown
	/// type falls through to SetupPrefabPool, which logs and returns null.
	/// </summary>
	public ParticlePrefabPool GetPool(ParticleType particleType)
	{
		ParticlePrefabPool ppp = null;
		for (int i = 0; i < particlePrefabPools.Length; i++)
		{
			if (particlePrefabPools[i] != null && particlePrefabPools[i].sourcePrefab.particleType == particleType)
			{
				ppp = particlePrefabPools[i];
				break;
			}
		}
		if (ppp == null)
		{
			ppp = SetupPrefabPool(particleType);
		}
		return ppp;
	}

	public void SetPaused(bool pause)
	{
		// Only a change of state acts. Instances taken from a pool while paused are not paused by
		// this call.
		if (paused != pause)
		{
			for (int i = 0; i < particlePrefabPools.Length; i++)
			{
				if (particlePrefabPools[i] != null)
				{
					foreach (var item in particlePrefabPools[i].activeInstances)
					{
						if (pause)
						{
							item.component.PauseParticles();
						}
						else
						{
							item.component.PlayParticles();
						}
					}
				}
			}
			paused = pause;
		}
	}

	/// <summary>
	/// Active instances are first copied out of the pools. StopParticles and SetParent then run on
	/// the copies, so they cannot disturb the pools' enumeration.
	/// </summary>
	public void StopAll()
	{
		for (int i = 0; i < particlePrefabPools.Length; i++)
		{
			if (particlePrefabPools[i] != null)
			{
				foreach (var item in particlePrefabPools[i].activeInstances)
				{
					particlesToDisable.Add(item.component);
				}
			}
		}
		for (int i = 0; i < particlesToDisable.Length; ++i)
		{
			// Stopped instances go back under the pool parent, so later destruction of their
			// former parents does not take them too.
			particlesToDisable[i].transform.SetParent(prefabPoolParent.transform);
			particlesToDisable[i].StopParticles(-1);
		}
		particlesToDisable.Clear();
	}
}
