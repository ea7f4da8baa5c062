/*
 * Keeps one static instance per derived type. Inst returns the cached object or searches the scene
 * for one. Awake hands the slot to the object being woken, and OnDestroy clears it. The
 * two-parameter form exposes the instance through an interface type.
 */
using UnityEngine;

namespace Syvebex.Common {

	public abstract class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T> {

		protected static T _Inst;
		public static T Inst {
			get => _Inst ?? (_Inst = FindObjectOfType<T>());
		}
		public static bool InstExists {
			get => _Inst != null;
		}
		protected virtual void Awake() {
			if (_Inst == this) {
				return;
			}
			_Inst = (T) this;
		}
		protected virtual void OnDestroy() {
			_Inst = default(T);
		}

	}

	public abstract class SingletonMonoBehaviour<BT, IT> : MonoBehaviour where BT : SingletonMonoBehaviour<BT, IT>, IT {

		protected static BT _Inst;
		public static IT Inst {
			get => _Inst ?? (_Inst = FindObjectOfType<BT>());
		}
		/// <summary>
		/// Checks only the cached field, so unlike Inst it never searches the scene.
		/// </summary>
		public static bool InstExists {
			get => _Inst != null;
		}
		protected virtual void Awake() {
			if (_Inst == this) {
				return;
			}
			_Inst = (BT) this;
		}
		protected virtual void OnDestroy() {
			_Inst = default(BT);
		}

	}

}
