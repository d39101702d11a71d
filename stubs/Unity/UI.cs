// Stand-in for the Unity engine (UnityEngine.UI, UnityEngine.Events): events, sliders, buttons, images.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    // Persistent calls are the editor's wiring (serialized, copied by Instantiate); runtime listeners are not.
    [Serializable]
    public abstract class UnityEventBase : IInstantiateCopy
    {
        /// <summary>
        /// Unity's persistent calls also store a call state (Off, EditorAndRuntime, RuntimeOnly)
        /// and an argument mode. This stub stores only a target and a method name and runs every
        /// stored call, choosing the argument by the method's signature.
        /// </summary>
        [Serializable]
        private sealed class PersistentCall
        {
            public Object target;
            public string methodName;
        }

        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] private readonly List<Delegate> _calls = new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].methodName;

        public void AddPersistentListener(Object target, string methodName)
            => m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        private protected void AddCall(Delegate call) => _calls.Add(call);

        private protected void RemoveCall(Delegate call) => _calls.RemoveAll(c => c.Equals(call));

        // Persistent calls first, then runtime listeners, all taken before any of them runs.
        private protected void Dispatch(Type argType, object arg, Action<Delegate> runtime)
        {
            PersistentCall[] persistent = m_PersistentCalls.ToArray();
            Delegate[] calls = _calls.ToArray();
            foreach (PersistentCall p in persistent) Call(p, argType, arg);
            foreach (Delegate d in calls) runtime(d);
        }

        // A method taking the event's argument is preferred to one without parameters; a destroyed target is skipped.
        private static void Call(PersistentCall p, Type argType, object arg)
        {
            if (p.target == null || string.IsNullOrEmpty(p.methodName)) return;
            Type type = p.target.GetType();
            MethodInfo m = argType != null ? Find(type, p.methodName, new[] { argType }) : null;
            object[] args = m != null ? new[] { arg } : null;
            m ??= Find(type, p.methodName, Type.EmptyTypes);
            if (m == null) return;
            try { m.Invoke(p.target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }

        private static MethodInfo Find(Type type, string name, Type[] sig)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, sig, null);
                if (m != null) return m;
            }
            return null;
        }

        object IInstantiateCopy.CopyFor(Func<Object, Object> remap)
        {
            UnityEventBase copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (PersistentCall p in m_PersistentCalls)
                copy.m_PersistentCalls.Add(new PersistentCall { target = remap(p.target), methodName = p.methodName });
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() => Dispatch(null, null, d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) => Dispatch(typeof(T0), arg0, d => ((UnityAction<T0>)d)(arg0));
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public abstract class Graphic : MonoBehaviour
    {
        private static Material s_DefaultMaterial;

        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Material m_Material;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public RectTransform rectTransform => transform as RectTransform;

        // With none set, Unity hands out the shared default UI material.
        public virtual Material material
        {
            get { return m_Material != null ? m_Material : s_DefaultMaterial ??= new Material { name = "Default UI Material" }; }
            set { m_Material = value; }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public Type type { get { return m_Type; } set { m_Type = value; } }
        public float pixelsPerUnitMultiplier { get { return m_PixelsPerUnitMultiplier; } set { m_PixelsPerUnitMultiplier = value; } }
    }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] private bool m_Interactable = true;

        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }

        /// <summary>
        /// This stub does not consult CanvasGroups. In Unity, a parent CanvasGroup with
        /// interactable turned off also makes IsInteractable return false.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable && isActiveAndEnabled;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

        // Stand-in only: what a user's click does.
        public void Click()
        {
            if (IsInteractable()) m_OnClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        public RectTransform fillRect
        {
            get { return m_FillRect; }
            set { m_FillRect = value; UpdateFill(); }
        }

        // A change of range re-clamps the value without notifying.
        public float minValue
        {
            get { return m_MinValue; }
            set { if (m_MinValue != value) { m_MinValue = value; Set(m_Value, false); } }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { if (m_MaxValue != value) { m_MaxValue = value; Set(m_Value, false); } }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { if (m_WholeNumbers != value) { m_WholeNumbers = value; Set(m_Value, false); } }
        }

        public float value { get { return m_Value; } set { Set(value, true); } }

        public float normalizedValue => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            bool changed = v != m_Value;
            m_Value = v;
            UpdateFill();
            if (changed && notify) m_OnValueChanged.Invoke(v);
        }

        // A horizontal left-to-right fill stretches from the left edge to the value.
        private void UpdateFill()
        {
            if (m_FillRect == null) return;
            m_FillRect.anchorMin = new Vector2(0f, m_FillRect.anchorMin.y);
            m_FillRect.anchorMax = new Vector2(normalizedValue, m_FillRect.anchorMax.y);
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        [SerializeField] private bool m_IgnoreLayout;

        public bool ignoreLayout { get { return m_IgnoreLayout; } set { m_IgnoreLayout = value; } }
    }
}
