// Stand-in for TextMeshPro's input field: setting text shows it in the text component and raises
// onValueChanged when it changed.
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = "";

        public TMP_Text textComponent { get; set; }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                if (v == _text)
                {
                    return;
                }

                _text = v;
                if (textComponent)
                {
                    textComponent.text = v;
                }

                onValueChanged.Invoke(v);
            }
        }
    }
}
