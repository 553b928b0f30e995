/*
 * Encodes text as a QR code PNG at error-correction level M with 10 pixels per module, and shows
 * it on this object's RawImage.
 */
using QRCoder;
using UnityEngine;
using UnityEngine.UI;

// 二维码图片(挂在RawImage上)
public class QRCodeGenerator : MonoBehaviour
{
    public void Generate(string text)
    {
        byte[] png = PngByteQRCodeHelper.GetQRCode(text, QRCoder.QRCodeGenerator.ECCLevel.M, 10);
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(png);
        GetComponent<RawImage>().texture = texture;
    }
}
