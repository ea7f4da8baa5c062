/*
 * Interface for pools exposing a single late-update hook to implementers.
 */
using UnityEngine;

public interface IActivePool
{
    void OnLateUpdate();
}
