// Stand-in for TextMeshPro: a text component that holds what the HUD sets; nothing is drawn.
using UnityEngine;

namespace TMPro
{
  public class TMP_FontAsset : Object { }

  public enum TextAlignmentOptions { TopLeft }

  public enum HorizontalAlignmentOptions { Left }

  public enum VerticalAlignmentOptions { Top }

  public enum FontStyles { Normal }

  public abstract class TMP_Text : UnityEngine.UI.Graphic
  {
    public string text { get; set; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; }
    public FontStyles fontStyle { get; set; }
    public bool enableWordWrapping { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public HorizontalAlignmentOptions horizontalAlignment { get; set; }
    public VerticalAlignmentOptions verticalAlignment { get; set; }
    public Vector4 margin { get; set; }
    public float characterSpacing { get; set; }
    public float wordSpacing { get; set; }
    public float lineSpacing { get; set; }
    /// <summary>
    /// In this stub alpha is a separate value and color is left unchanged. In TextMeshPro, alpha
    /// reads and sets the alpha of the text color.
    /// </summary>
    public float alpha { get; set; } = 1f;
  }

  public class TextMeshProUGUI : TMP_Text { }
}
