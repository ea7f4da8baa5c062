using UnityEngine;

/// <summary>
/// Type of particle animation
/// </summary>
public enum ParticleAnimType
{
    /// <summary>
    /// None is 0, so there is no animation unless one is set.
    /// </summary>
    None,
    Float,
    AlphaTint,
    MAX

}
