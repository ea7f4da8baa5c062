/*
 * Shows a row of icons, at most one per distinct sprite. Image copies are drawn from a queue of
 * spares and returned to it when hidden. inUseImages maps each shown sprite to its Image, ShowIcon
 * and HideIcon keep it in step with the queue, and ResetUI hides everything. A new copy of the
 * template is made whenever the queue runs dry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIHorizontalImageBarPanel : UIPanel
{
    [SerializeField]
    private Image templateImage;

    [SerializeField]
    private int numImages;

    private Queue<Image> availableImages;

    private Dictionary<Sprite, Image> inUseImages;

    public override void OnLMAwake()
    {
        base.OnLMAwake();
        // The template itself stays hidden and is only used as a source to copy from.
        this.templateImage.gameObject.SetActive(false);
        this.availableImages = new Queue<Image>(this.numImages);
        this.inUseImages = new Dictionary<Sprite, Image>();

        for (int i = 0; i < this.numImages; i++)
        {
            this.AddNewImage();
        }

        // After the copies are made, the queue is rebuilt from every Image under this object,
        // including inactive ones.
        Image[] images = this.GetComponentsInChildren<Image>(true);
        this.availableImages = new Queue<Image>(images);
    }

    private void AddNewImage()
    {
        // Copies share the template's parent, so they join the same layout.
        var newImage = Instantiate(this.templateImage, this.templateImage.transform.parent);
        newImage.gameObject.SetActive(false);
        this.availableImages.Enqueue(newImage);
    }

    private Image GetNextImage()
    {
        if (this.availableImages.Count == 0)
        {
            this.AddNewImage();
        }

        return this.availableImages.Dequeue();
    }

    public void ShowIcon(Sprite sprite, Color color)
    {
        // A sprite that is already shown is left alone, and its colour is not updated.
        if (!this.inUseImages.ContainsKey(sprite))
        {
            var image = this.GetNextImage();
            image.sprite = sprite;
            image.color = color;
            image.gameObject.SetActive(true);
            this.inUseImages.Add(sprite, image);
        }
    }

    public void HideIcon(Sprite sprite)
    {
        if (this.inUseImages.TryGetValue(sprite, out var image))
        {
            image.gameObject.SetActive(false);
            this.inUseImages.Remove(sprite);
            this.availableImages.Enqueue(image);
        }
    }

    private void OnDestroy()
    {
        availableImages.Clear();
        inUseImages.Clear();
        spritesToDelete.Clear();
    }

    List<Sprite> spritesToDelete = new List<Sprite>();
    public void ResetUI()
    {
        foreach (KeyValuePair<Sprite, Image> inUseImage in inUseImages)
        {
            // Keys are copied into a separate list first because HideIcon removes entries from
            // inUseImages, which can't be changed while it is being enumerated.
            spritesToDelete.Add(inUseImage.Key);
        }
        for (int i = spritesToDelete.Count - 1; i >= 0; i--)
        {
            HideIcon(spritesToDelete[i]);
        }
        spritesToDelete.Clear();
    }
}
