// Stand-in for the text-mesh text components (TMPro.TMP_Text, TextMeshProUGUI): hold text.
using UnityEngine;

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [SerializeField]
        protected string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public override string ToString() => name + " (TMP_Text '" + text + "')";
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
