/*
 * Stand-in for the engine's MonoBehaviour base class: only whether the component is active.
 */
namespace UnityEngine
{
    public class MonoBehaviour { public bool isActiveAndEnabled { get; set; } = true; }
}
