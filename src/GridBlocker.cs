using System.Collections.Generic;
using UnityEngine;

// <summary>
// Allows us to retrieve elements of the grid at runtime in an efficient manner.
// </summary>
public class GridBlocker : MonoBehaviour
{
    /// <summary>
    /// Empty until OnLevelStart runs, so reads before that see no actors.
    /// </summary>
    private List<Actor> actors = new List<Actor>();
    public List<Actor> Actors { get { return actors; } }

    // <summary>
    // Register the elements of the grid.
    // </summary>
    public void OnLevelStart()
    {
        // Replaces the list rather than appending, so calling this again drops actors registered
        // by an earlier call.
        actors = new List<Actor>(GetComponentsInChildren<Actor>());
    }
}
