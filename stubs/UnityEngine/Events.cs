// Stand-in for UnityEngine.Events and UnityEngine.EventSystems, written from what the plug-in calls.
// Persistent listeners are the ones a scene sets up; the host adds them through StandInAddPersistent.
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public abstract class UnityEventBase
	{
		List<KeyValuePair<string, System.Delegate>> _persistent = new List<KeyValuePair<string, System.Delegate>>();
		protected List<System.Delegate> Calls = new List<System.Delegate>();

		public int GetPersistentEventCount() => _persistent.Count;
		public string GetPersistentMethodName(int index) => _persistent[index].Key;

		/// Stand-in control: a listener that the scene would have saved, named after its method.
		public void StandInAddPersistent(string methodName, System.Delegate call) =>
			_persistent.Add(new KeyValuePair<string, System.Delegate>(methodName, call));

		/// What Instantiate keeps: the persistent listeners, not the ones added at run time.
		internal UnityEventBase Copy()
		{
			var copy = (UnityEventBase)MemberwiseClone();
			copy._persistent = new List<KeyValuePair<string, System.Delegate>>(_persistent);
			copy.Calls = new List<System.Delegate>();
			return copy;
		}

		protected void Raise(params object[] args)
		{
			foreach (var pair in _persistent.ToArray()) pair.Value.DynamicInvoke(args);
			foreach (System.Delegate call in Calls.ToArray()) call.DynamicInvoke(args);
		}
	}

	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => Calls.Add(call);
		public void Invoke() => Raise();
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => Calls.Add(call);
		public void Invoke(T0 arg0) => Raise(arg0);
	}
}

namespace UnityEngine.EventSystems
{
	public class PointerEventData
	{
		public enum InputButton { Left, Right, Middle }
		public InputButton button { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 scrollDelta { get; set; }
	}

	public interface IEventSystemHandler { }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}
