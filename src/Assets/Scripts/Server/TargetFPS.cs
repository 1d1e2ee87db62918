/*
 * Sets the engine's target frame rate from a serialized field at startup.
 */
using UnityEngine;

public class TargetFPS : MonoBehaviour
{
    [SerializeField] private int fps = 60;

    void Start()
    {
        Application.targetFrameRate = fps;
    }
}
