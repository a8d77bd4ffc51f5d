/*
 * Stand-in for TextMeshPro (TMPro): texts with their string and colour, and the dropdown with its
 * options, value and value-changed event. Nothing is drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = new Color(1f, 1f, 1f);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public int value { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public void SetValueWithoutNotify(int input) => value = Mathf.Clamp(input, 0, options.Count - 1);

        // the shown caption would be redrawn here; nothing is drawn
        public void RefreshShownValue() { }
    }
}
