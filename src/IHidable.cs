using UnityEngine;

/// <summary>
/// An interface for something that can be shown and hidden,
/// E.g. sound emitter, for now just some generic interface to
/// Allow them to be added to a list and togglable
/// </summary>
public interface IHidable
{
    /// <summary>
    /// Setting Shown is the single toggle that shows or hides the object.
    /// </summary>
    bool Shown
    {
        get;
        set;
    }
}
