/*
 * Sizes a UI element so its content covers the parent rectangle while keeping the content's aspect
 * ratio. At Start, Type picks the content size source: the Image sprite, the RawImage texture, or
 * the ContentWidth and ContentHeight fields. UniformScaleUp then scales that size up to the
 * parent's size, and the RectTransform is resized with its current anchors.
 */
using UnityEngine;
using UnityEngine.UI;

public class BgUniformFill : MonoBehaviour {

    public enum SizeType {
        none,
        image,
        rawImage
    }
    public SizeType Type = SizeType.image;
    public int ContentWidth;
    public int ContentHeight;

    void Start() {
        RectTransform parentRect = transform.parent as RectTransform;
        RectTransform rect = transform as RectTransform;
        Vector2 contentSize;
        if (Type == SizeType.image) {
            contentSize = GetComponent<Image>().sprite.textureRect.size;
        } else if (Type == SizeType.rawImage) {
            RawImage img = GetComponent<RawImage>();
            contentSize = new Vector2(img.texture.width, img.texture.height);
        } else {
            contentSize = new Vector2(ContentWidth, ContentHeight);
        }
        float width;
        float height;
        UniformScaleUp((int)contentSize.x, (int)contentSize.y, (int)parentRect.rect.width, (int)parentRect.rect.height, out width, out height);
        if (rect.rect.width != width) {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Round(width));
        }
        if (rect.rect.height != height) {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Round(height));
        }
    }
    /// <summary>
    /// If either side is below its minimum, the side with the smaller content-to-minimum ratio is
    /// set to its minimum, and the other side is divided by that ratio and rounded up. Otherwise
    /// the content size is returned unchanged, so content is never shrunk. Example: content 800x600
    /// in 1920x1080 gives ratios 0.417 and 0.556, so the result is 1920 by ceil(600 / 0.417) =
    /// 1440.
    /// </summary>
    public void UniformScaleUp(float contentWidth, float contentHeight, float minWidth, float minHeight, out float displayWidth, out float displayHeight) {
        if (contentWidth < minWidth || contentHeight < minHeight) {
            if (contentWidth / minWidth < contentHeight / minHeight) {
                displayWidth = minWidth;
                displayHeight = Mathf.CeilToInt(contentHeight / (contentWidth / minWidth));
            } else {
                displayHeight = minHeight;
                displayWidth = Mathf.CeilToInt(contentWidth / (contentHeight / minHeight));
            }
        } else {
            displayHeight = contentHeight;
            displayWidth = contentWidth;
        }
    }
}
