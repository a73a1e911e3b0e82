// Stand-in for Behavior Designer: a behaviour tree that ticks its tasks each frame while it runs, and the game's
// task that waits while players focus their UV light on the monster.
using System.Runtime.CompilerServices;
using BehaviorDesigner.Runtime.Tasks;
using UnityEngine;

namespace BehaviorDesigner.Runtime
{
    public sealed class SharedFloat(string name, float value)
    {
        public string Name { get; } = name;
        public float Value { get; set; } = value;
    }

    public sealed class Behavior : MonoBehaviour
    {
        public readonly List<PlayersFocusingMeWait> Tasks = new();
        public TaskStatus ExecutionStatus { get; private set; } = TaskStatus.Running;
        public bool isPaused { get; private set; }

        public void DisableBehavior(bool pause)
        {
            if (pause) isPaused = true; else ExecutionStatus = TaskStatus.Inactive;
        }

        public void EnableBehavior()
        {
            isPaused = false;
            ExecutionStatus = TaskStatus.Running;
        }

        /// <summary>
        /// Ticks its own tasks from Update and restarts each one that succeeds, whereas in Behavior
        /// Designer a separate BehaviorManager component ticks every tree.
        /// </summary>
        public void Update()
        {
            if (ExecutionStatus != TaskStatus.Running || isPaused) return;
            foreach (var task in Tasks)
                if (task.OnUpdate() == TaskStatus.Success)
                {
                    Engine.Print($"[Game] {name}: {task.waitTime.Name} completed after {task.elapsed:0.##} s");
                    task.OnStart();
                }
        }
    }
}

namespace BehaviorDesigner.Runtime.Tasks
{
    public enum TaskStatus { Inactive, Failure, Success, Running }

    public sealed class PlayersFocusingMeWait
    {
        public SharedFloat waitTime;
        public float waitDuration;
        public float elapsed;

        public void OnStart()
        {
            waitDuration = waitTime.Value;
            elapsed = 0f;
        }

        /// <summary>Counts the frame's time against the wait's duration.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TaskStatus OnUpdate()
        {
            elapsed += Time.deltaTime;
            return elapsed >= waitDuration - 1e-4f ? TaskStatus.Success : TaskStatus.Running;
        }
    }
}
