using UnityEngine;

namespace Garrovan.Game.WorldEnvironment
{
    /// <summary>
    /// Компонент присутствия в Unity-сцене. Он зеркалит опубликованное состояние, но не
    /// придумывает его локально.
    /// </summary>
    public sealed class ZoneEnvironmentRuntime : MonoBehaviour
    {
        public ZoneEnvironmentState State { get; private set; } = new ZoneEnvironmentState();

        private void OnEnable()
        {
            // Subscribe before reading Current so a publish in between is not lost; the handler
            // just overwrites State.
            ZoneEnvironmentHub.Published += SetState;
            SetState(ZoneEnvironmentHub.Current);
        }

        private void OnDisable()
        {
            // Unsubscribe so the static event does not keep a disabled component alive or call
            // into it.
            ZoneEnvironmentHub.Published -= SetState;
        }

        public void SetState(ZoneEnvironmentState state)
        {
            // Null becomes an empty state, so State is never null.
            State = state ?? new ZoneEnvironmentState();
        }
    }
}
