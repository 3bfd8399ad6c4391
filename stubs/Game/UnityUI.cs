// Stand-in for Unity's UI (UnityEngine.UI) and event system (UnityEngine.EventSystems): the controls' state and events, no drawing or layout.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => listeners.Add(call);
        public void Invoke(T value) { foreach (var call in listeners.ToArray()) call(value); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }
    public sealed class Mask : MonoBehaviour { public bool showMaskGraphic = true; }
    public struct Navigation { public enum Mode { None, Horizontal, Vertical, Automatic, Explicit } public Mode mode; }
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public Navigation navigation;
        public bool IsInteractable() => interactable && isActiveAndEnabled;
        public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
    public class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool on = true;
        public bool isOn { get => on; set { if (on == value) return; SetIsOnWithoutNotify(value); onValueChanged.Invoke(value); } }
        /// <summary>
        /// Hides the check graphic by deactivating its GameObject; Unity's Toggle instead fades the
        /// graphic's alpha and leaves it active.
        /// </summary>
        public void SetIsOnWithoutNotify(bool value) { on = value; if (graphic != null) graphic.gameObject.SetActive(value); }
    }
    public sealed class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public RectOffset padding;
        public bool childControlHeight, childControlWidth, childForceExpandHeight;
    }
    public sealed class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }
    public sealed class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport, content;
        public bool horizontal = true;
        public MovementType movementType;
        public float verticalNormalizedPosition = 1f;
    }
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
    }
    public sealed class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only records the object in this stub; Unity also sends deselect and select events to the
        /// previous and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        private void OnEnable() { if (current == null) current = this; }
        /// <summary>
        /// Leaves current null even while another EventSystem is enabled, unlike Unity, which then
        /// falls back to one of the remaining enabled systems.
        /// </summary>
        private void OnDisable() { if (current == this) current = null; }
    }
    public sealed class StandaloneInputModule : MonoBehaviour { }
}
