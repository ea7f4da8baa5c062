using UnityEngine;
using System.Collections.Generic;
using System;

public abstract class GameObjectPool<T, W> : MonoBehaviour
	// T is the object that will be added to each GameObject in the pool
	// It must be a Component (such as a MonoBehaviour type)
	where T : Component
	// W must be a type derived from GOFromPool<T, W>
	// It can be a component by itself, e.g.: `CacheFromPool : GameObjectPool<Cache, CacheFromPool>.GOFromPool`
	where W : GameObjectPool<T, W>.GOFromPool
{
	public T sourcePrefab;
	public int initialSize;
	public int maxSize;
	/// <summary>
	/// Make this true if using lots of needed instances and don't want the warnings
	/// </summary>
	public bool suppressLimitWarnings;

	/// <summary>
	/// If true, returned instances are destroyed if maxSize has been reached.
	/// You'll usually just want to set this to true.
	/// </summary>
	public bool destroyExcessInstances = true;

	public PoolUpdateRunner updateRunner;

	public readonly List<PoolReferences> returnList = new List<PoolReferences>();
	public readonly List<PoolReferences> available = new List<PoolReferences>();
	public readonly List<PoolReferences> activeInstances = new List<PoolReferences>();

	public int TotalInstCount {
		// Instances waiting in returnList are counted, so the limit check and refill see them
		// before they are reparented.
		get { return returnList.Count + available.Count + activeInstances.Count; }
	}

	public int ActiveInstCount {
		get { return activeInstances.Count; }
	}

	public int AvailableInstCount {
		get { return available.Count; }
	}

	private Action update;
	
	/// <summary>
	/// No need to call this unless using an initial size, but then do call it
	/// </summary>
	public virtual void Init(bool fillImmediately = true)
	{
		// Stored once so every RunUpdate call passes the same delegate, letting the
		// remove-then-add find and replace it.
		update = UpdatePool;
		// A positive maxSize is raised to at least initialSize, so the initial fill never counts
		// as overflow. 0 is left unchanged.
		if (maxSize > 0 && maxSize < initialSize)
			maxSize = initialSize;

		if (fillImmediately)
		{
			for (var i = 0; i < initialSize; ++i)
				AddInstance();
		}
		else
		{
			updateRunner.RunUpdate(update);
		}
	}

	private void AddInstance()
	{
		var inst = Instantiate(sourcePrefab);
		var go = inst.gameObject;
		inst.transform.parent = transform;
		go.SetActive(false);

		var watcher = go.AddComponent<W>();
		watcher.pr = new PoolReferences(this, inst, watcher, go);
		watcher.hideFlags = HideFlags.HideInInspector;
		available.Add(watcher.pr);
		OnAllocate(inst, watcher);
		foreach (var e in watcher.pr.eventComps)
			e.OnAllocate();
	}

	void UpdatePool()
	{
		// Adds one instance per frame, so an initialSize of 5 takes 5 updates to fill.
		if (TotalInstCount < initialSize)
		{
			AddInstance();

			// do it again next update if we haven't reached the initial size yet
			if (TotalInstCount < initialSize)
				updateRunner.RunUpdate(update);
		}

		for (var i = returnList.Count - 1; i >= 0; --i)
		{
			var ret = returnList[i];
			if (ret.go == null)
			{
				Debug.LogError("Pooled GameObject has been destroyed from " + name, this);
				continue;
			}

			// Reparenting happens here, a frame later, because Return runs from OnDisable, and
			// Unity does not allow hierarchy changes while an object is being deactivated.
			ret.go.transform.parent = transform;
			available.Add(ret);
		}
		returnList.Clear();
	}

	protected virtual PoolReferences GetRef(Transform parent, Vector3 worldPosition, bool active)
	{
		PoolReferences newInst = null;
		if (available.Count > 0)
		{
			// Takes from the end so RemoveAt does not shift the list.
			newInst = available[available.Count - 1];
			available.RemoveAt(available.Count - 1);
		}
		else
		{
			// if no free instances, make a new one
			var inst = Instantiate(sourcePrefab);
			// New instances start in the requested state. Reused ones are activated only after
			// being positioned.
			inst.gameObject.SetActive(active);
			var watcher = inst.gameObject.AddComponent<W>();
			newInst = watcher.pr = new PoolReferences(this, inst, watcher, inst.gameObject);
			watcher.hideFlags = HideFlags.HideInInspector;
			
			OnAllocate(inst, watcher);
			foreach (var e in watcher.pr.eventComps)
				e.OnAllocate();
		}

		newInst.go.transform.parent = parent;
		newInst.go.transform.position = worldPosition;
		if (active) newInst.go.SetActive(true);
		newInst.watcher.OnReady();
		foreach (var e in newInst.eventComps)
			e.OnSpawn();
	
		activeInstances.Add(newInst);
		if (TotalInstCount > maxSize && !suppressLimitWarnings)
			Debug.LogError("Overflowed Pool " + sourcePrefab.name + " (do you need to set the Max higher?)", gameObject);
		return newInst;
	}

	public virtual T Get(Vector3 worldPostion = default, Transform parent = null, bool active = true)
	{
		return GetRef(parent, worldPostion, active).component;
	}
	public virtual T Get(out W watcher, Vector3 worldPostion, Transform parent = null, bool active = true)
	{
		var pr = GetRef(parent, worldPostion, active);
		watcher = pr.watcher;
		return pr.component;
	}


	protected virtual void Return(PoolReferences pr)
	{
		activeInstances.Remove(pr);
		// Keeps the instance only while fewer than maxSize are parked or waiting. With maxSize 10
		// and 10 already parked, it is destroyed.
		if (!destroyExcessInstances || maxSize > available.Count + returnList.Count)
		{
			pr.go.SetActive(false);
			returnList.Add(pr);
			updateRunner.RunUpdate(update ?? (update = UpdatePool));
		}
		else
		{
			foreach (var e in pr.eventComps)
				e.OnDeallocate();
			Destroy(pr.watcher);
			Destroy(pr.go);
		}
	}

	public virtual void ManuallyDestroyExcessInstances()
	{
		// Keeps the first maxSize parked instances and frees the rest, newest first.
		for (int i = available.Count - 1; i >= maxSize; i--)
		{
			var ret = available[i];
			available.RemoveAt(i);
			foreach (var e in ret.eventComps)
				e.OnDeallocate();
			Destroy(ret.watcher);
			Destroy(ret.go);
		}
	}

	public override string ToString()
	{
		return sourcePrefab.name + " Pool";
	}
	
	/// <summary>
	/// A whole class must be derived for prefabs with multiple components
	/// </summary>
	public class GOFromPool : MonoBehaviour
	{
		[NonSerialized]
		public PoolReferences pr;

		public virtual void OnReady() { }
		public virtual void OnStop() { }

		protected virtual void OnDisable()
		{
			foreach (var e in pr.eventComps)
				e.OnDespawn();
			OnStop();
			// activeSelf stays true when only a parent was disabled, so such instances are not
			// returned. OnDespawn and OnStop above still run on every disable.
			if (gameObject.activeSelf || pr == null)
				return; // don't return it to the pool if it gets re-activated for some reason

			// A destroyed pool compares equal to null in Unity, so the orphaned instance frees
			// itself.
			if (pr.pool == null)
			{
				// not returning to a pool means it's from a pool object that has since been destroyed
				foreach (var e in pr.eventComps)
					e.OnDeallocate();
				Destroy(gameObject);
			}
			else
			{
				pr.pool.Return(pr);
			}
		}
	}

	/// <summary>
	/// This class is passed to the pool and referenced by the GOFromPool component of each instance.
	/// It holds the pool, the pooled component, the GOFromPool script, the GameObject
	/// and any IPoolEvents components found on the instance, so none of them need to be looked up on get/put.
	/// </summary>
	public class PoolReferences
	{
		public GameObjectPool<T, W> pool;
		/// <summary>
		/// The component that is attached to all instances
		/// </summary>
		public readonly T component;
		/// <summary>
		/// The GOFromPool component (or one you derived for your pool prefabs)
		/// </summary>
		public readonly W watcher;
		/// <summary>
		/// The GameObject you'd get by calling 'component.gameObject'
		/// Redundantly included in this class to avoid extra property calls and reduce CPU cache misses
		/// </summary>
		public readonly GameObject go;
		
		/// <summary>
		/// Only known quirk: GetComponentsInChildren is only used in PoolReferences instead of the derived GOFromPool class
		/// As a result eventComps will _not_ be re-evaulated after a script reload, but who's needing that in runtime?
		/// You would never even know unless this library or your own code was reaching into OnAllocate of another script
		/// </summary>
		public readonly IPoolEvents[] eventComps;

		public PoolReferences(GameObjectPool<T,W> pool_, T component_, W watcher_, GameObject go_)
		{
			pool = pool_;
			component = component_;
			watcher = watcher_;
			go = go_;
			eventComps = go_.GetComponentsInChildren<IPoolEvents>();
		}
	}

	protected virtual void OnAllocate(T newObject, W newWatcher)
	{
		
	}
}

public class TransformFromPool : GameObjectPool<Transform, TransformFromPool>.GOFromPool
{
	
}

public class TransformPool : GameObjectPool<Transform, TransformFromPool>
{
	
}

public class PoolUpdateRunner : MonoBehaviour
{
	/// <summary>
	/// The double buffer means you can add an action to the pool
	/// without it being run until the next frame, so you don't see early frame pops.
	/// </summary>
	private readonly Action[] updatesToRun = new Action[2];
	private int cutr;

	public void RunUpdate(Action update)
	{
		// Removing and adding makes it so multiple pools can call this
		// without duplicating that specific pool's action in the list.
		updatesToRun[cutr] -= update;
		updatesToRun[cutr] += update;
	}

	private void Update()
	{
		var l = cutr;
		// When nothing is queued, the index is not flipped.
		if (updatesToRun[l] == null)
			return;
		// The buffer index flips before the actions run, so any RunUpdate call made while they run
		// lands in the other buffer and waits a frame instead of being cleared on the next line.
		cutr = (cutr + 1) % updatesToRun.Length;
		updatesToRun[l]();
		updatesToRun[l] = null;
	}
}

public class EmptyBehaviour : MonoBehaviour
{
	
}
