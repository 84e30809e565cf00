using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrinoNia.Launcher.Runtime.UI
{
    [RequireComponent(typeof(Text))]
    public class TextColorHandler : MonoBehaviour, 
        IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Text _text;

        private Color _color;

        public Color OnHoverColor;
        
        private void Awake()
        {
            Validate();
            _color = _text.color;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _text.color = OnHoverColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _text.color = _color;
        }

#if UNITY_EDITOR
        private void OnValidate()
        {
            Validate();
        }
#endif
        private void Validate()
        {
            _text = GetComponent<Text>();
        }
    }
}
