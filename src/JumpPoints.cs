/*
 * Exposes an inspector-assigned list of Node references through JumpNodes.
 */
using System.Collections.Generic;
using UnityEngine;

public class JumpPoints : MonoBehaviour
{
    [SerializeField] private List<Node> jumpPoints;

    public List<Node> JumpNodes { get { return jumpPoints; } }
}
