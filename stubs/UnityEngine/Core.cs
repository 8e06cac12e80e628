// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, RectTransform,
// MonoBehaviour) and its frame loop, written from what the plug-in calls. Not Unity: no rendering, no scenes on disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		internal bool persistent;

		public virtual string name { get; set; }

		// As in Unity, a destroyed object compares equal to null.
		public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
		static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

		/// <summary>
		/// This stub destroys at once, unlike Unity, whose Destroy waits until the end of the
		/// current frame, so the object still answers as alive until then.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (obj is GameObject go) go.Kill();
			else if (obj is Component c && !(c is Transform) && !c.destroyed)
			{
				c.gameObject.components.Remove(c);
				StandIn.Kill(c);
			}
			else if (!ReferenceEquals(obj, null)) obj.destroyed = true;
		}

		public static void DestroyImmediate(Object obj) => Destroy(obj);

		public static void DontDestroyOnLoad(Object target) => target.persistent = true;

		/// A deep copy of the object, its components and children; references inside the copy point at the copy.
		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			// The copy here takes every field, private and unserialized ones too, unlike Unity's
			// Instantiate, which copies only serialized fields.
			var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			GameObject copy = original.CloneTree(map);
			foreach (Component c in copy.GetComponentsInChildren<Component>(true))
				for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
					foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						object v = f.GetValue(c);
						if (v != null && map.TryGetValue(v, out object mapped)) f.SetValue(c, mapped);
						else if (v is Events.UnityEventBase e) f.SetValue(c, e.Copy());
					}
			copy.transform.SetParent(parent, false);
			foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>(true)) StandIn.Awake(b);
			return copy;
		}

		internal object ShallowCopy() => MemberwiseClone();
	}

	public sealed class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		bool _active = true;

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
			StandIn.Objects.Add(this);
			foreach (Type t in components)
				if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
		}

		public Transform transform => (Transform)components[0];
		public bool activeSelf => _active;
		public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		/// <summary>
		/// SetActive only sets the flag in this stub, unlike Unity, which also calls OnEnable or
		/// OnDisable on the behaviours whose active state changes.
		/// </summary>
		public void SetActive(bool value) => _active = value;

		void Attach(Component c)
		{
			c.gameObject = this;
			components.Add(c);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			Attach(c);
			// Awake runs here even when the object is inactive, and OnEnable is never called,
			// unlike Unity, which holds Awake back until the object is active and calls OnEnable
			// after it.
			if (c is MonoBehaviour b) StandIn.Awake(b);
			return c;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			Collect(found, includeInactive);
			return found.ToArray();
		}

		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

		void Collect<T>(List<T> found, bool includeInactive)
		{
			if (!includeInactive && !_active) return;
			found.AddRange(components.OfType<T>());
			foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
		}

		internal void Kill()
		{
			if (destroyed) return;
			foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
			transform.SetParent(null, false);
			foreach (Component c in components) StandIn.Kill(c);
			destroyed = true;
			StandIn.Objects.Remove(this);
		}

		internal GameObject CloneTree(Dictionary<object, object> map)
		{
			var copy = (GameObject)ShallowCopy();
			copy.components = new List<Component>();
			map[this] = copy;
			StandIn.Objects.Add(copy);
			foreach (Component c in components)
			{
				var cc = (Component)c.ShallowCopy();
				if (cc is Transform t) t.Detach();
				copy.Attach(cc);
				map[c] = cc;
			}
			foreach (Transform child in transform.children)
				child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
			return copy;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				T c = t.gameObject.GetComponent<T>();
				if (c != null) return c;
			}
			return default;
		}
	}

	public class Transform : Component, IEnumerable
	{
		Transform _parent;
		internal List<Transform> children = new List<Transform>();

		public Transform parent { get => _parent; set => SetParent(value, true); }
		public Vector3 localScale { get; set; } = Vector3.one;
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 position { get; set; }

		/// <summary>
		/// worldPositionStays is ignored and position is never derived from the parent in this
		/// stub, unlike Unity, which recomputes the local position, rotation and scale to keep the
		/// world pose when it is true.
		/// </summary>
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			_parent?.children.Remove(this);
			_parent = parent;
			parent?.children.Add(this);
		}

		internal void Detach()
		{
			_parent = null;
			children = new List<Transform>();
		}

		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
	}

	public class RectTransform : Transform
	{
		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
		public Vector2 anchoredPosition { get; set; }
		public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
	}

	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;
	}

	public class MonoBehaviour : Behaviour
	{
	}

	/// <summary>
	/// Stand-in controls for the host: run a frame, load an empty scene. Unity has no such class.
	/// </summary>
	public static class StandIn
	{
		internal static readonly List<GameObject> Objects = new List<GameObject>();
		static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
		static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();

		/// Advances the clocks, holds the given keys down for this frame, then calls Start once and
		/// Update on each active behaviour that declares them.
		public static void RunFrame(float deltaTime = 0.02f, params KeyCode[] keysDown)
		{
			Time.Advance(deltaTime);
			Input.Down = new HashSet<KeyCode>(keysDown);
			foreach (MonoBehaviour b in Behaviours.ToArray())
			{
				if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
				if (Started.Add(b)) Call(b, "Start");
				if (!b.destroyed) Call(b, "Update");
			}
			Input.Down.Clear();
		}

		/// Destroys every root object that was not kept with DontDestroyOnLoad, as a scene load does.
		public static void LoadScene()
		{
			foreach (GameObject go in Objects.ToArray())
				if (!go.persistent && go.transform.parent == null) go.Kill();
		}

		internal static void Awake(MonoBehaviour b)
		{
			Behaviours.Add(b);
			Call(b, "Awake");
		}

		internal static void Kill(Component c)
		{
			c.destroyed = true;
			if (c is MonoBehaviour b && Behaviours.Remove(b))
			{
				Started.Remove(b);
				Call(b, "OnDestroy");
			}
		}

		static void Call(MonoBehaviour b, string method)
		{
			for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m == null) continue;
				try { m.Invoke(b, null); }
				catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
				return;
			}
		}
	}
}
