/*
 * Shows a UISprite on the sibling Image, with UISprite choosing the default or colorblind variant.
 * OnLMAwake caches the Image and fills any unset variant with the Image's authored sprite. The
 * Image only changes on OnLMAwake, SetSprite or RefreshImageSprite, not on its own when settings
 * change.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIImage : MonoBehaviour
{
    public UISprite sprite;

    // Components
	private Image image;

	public Image Image
	{
		get { return image; }
	}


	/// <summary>
	/// Must run before SetSprite or RefreshImageSprite, because image is only assigned here.
	/// </summary>
	public void OnLMAwake()
	{
        image = GetComponent<Image>();

        if(sprite.defaultSprite == null)
            sprite.defaultSprite = image.sprite;
        if(sprite.colorblindSprite == null)
            sprite.colorblindSprite = image.sprite;

        RefreshImageSprite();
	}

/***************
 * Public Methods
***************/
    public void SetSprite( UISprite sprite )
    {
        this.sprite = sprite;
        RefreshImageSprite();
    }
    public void RefreshImageSprite()
    {
        image.sprite = sprite.GetSprite();
    }
}
