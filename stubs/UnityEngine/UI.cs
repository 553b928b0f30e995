// Stand-in for Unity's UI, events and event system: state and click handling, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() => calls.ToList().ForEach(c => c());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 arg0) => calls.ToList().ForEach(c => c(arg0));
    }
}

namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData
    {
        public RaycastResult pointerCurrentRaycast;
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;

        public void SetNativeSize()
        {
            if (texture != null)
                ((RectTransform)transform).sizeDelta = new Vector2(texture.width, texture.height);
        }
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (interactable && isActiveAndEnabled)
                onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool on;
        private ToggleGroup groupField;

        public ToggleGroup group
        {
            get => groupField;
            set
            {
                groupField = value;
                OnEnable();
            }
        }

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value)
                    return;
                if (value && groupField != null)
                    groupField.TurnOthersOff(this);
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        void OnEnable()
        {
            if (groupField != null && !groupField.toggles.Contains(this))
                groupField.toggles.Add(this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (interactable && isActiveAndEnabled)
                isOn = groupField == null ? !on : true;
        }
    }

    public class ToggleGroup : Behaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();

        internal void TurnOthersOff(Toggle toggle)
        {
            foreach (Toggle other in toggles.Where(t => t != toggle).ToList())
                other.isOn = false;
        }
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform content;
        public RectTransform viewport;
        /// <summary>
        /// A plain field here, so setting it moves nothing; Unity's ScrollRect repositions its
        /// content when this is set.
        /// </summary>
        public float verticalNormalizedPosition = 1;
    }

    /// <summary> Each frame sets its height to the rows of its active children, as a ContentSizeFitter would. </summary>
    public class GridLayoutGroup : Behaviour
    {
        /// <summary>
        /// These defaults differ from Unity, whose GridLayoutGroup starts with 100x100 cells, no
        /// spacing and a constraint count of 2.
        /// </summary>
        public int constraintCount = 4;
        public Vector2 cellSize = new Vector2(384, 216);
        public Vector2 spacing = new Vector2(20, 20);

        void Update()
        {
            int count = gameObject.transform.children.Count(c => c.gameObject.activeSelf);
            int rows = (count + constraintCount - 1) / constraintCount;
            ((RectTransform)transform).sizeDelta.y = Math.Max(0, rows * cellSize.y + (rows - 1) * spacing.y);
        }
    }
}
