/*
 * Objective marker that, after base setup, tints its renderer's emission with a configured color
 * and spins a child transform every frame.
 */
using UnityEngine;

public class ObjectiveAvatar : Avatar {
    [SerializeField]
    private CommonGraphic color;

    [SerializeField]
    private Transform rotateTarget;

    [SerializeField]
    private MeshRenderer colorRenderer;

    public override void OnLevelStart(Actor owner) {
        base.OnLevelStart(owner);

        colorRenderer.material = colorRenderer.sharedMaterial;
        colorRenderer.material.SetColor(ShaderPID._EmissionColor, color.ToColor());
    }

    private void Update() {
        // Turns 90 degrees per second about the local z axis, so one full turn takes 4 seconds.
        rotateTarget.Rotate(0f, 0f, 90f * Time.deltaTime);
    }
}
