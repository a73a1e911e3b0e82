// Stand-in for Opsive's character controller: attributes with an auto-update step, health, and locomotion.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Opsive.UltimateCharacterController.Traits
{
    public sealed class Attribute(string name, float minValue, float maxValue, float value)
    {
        float value = value;
        public string Name { get; } = name;
        public float MinValue { get; set; } = minValue;
        public float MaxValue { get; set; } = maxValue;
        public float Value { get => value; set => this.value = Mathf.Clamp(value, MinValue, MaxValue); }
        public float m_AutoUpdateAmount;

        /// <summary>One auto-update step: the value moves by the auto-update amount.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateValue() => Value += m_AutoUpdateAmount;
    }

    public sealed class Health : MonoBehaviour
    {
        public Attribute m_HealthAttribute;
        public float HealthValue => m_HealthAttribute?.Value ?? 0f;
        public void Heal(float amount) => m_HealthAttribute.Value += amount;
    }
}

namespace Opsive.UltimateCharacterController.Character
{
    public sealed class UltimateCharacterLocomotion : MonoBehaviour
    {
        public Vector3 MotorAcceleration { get; set; }
    }
}
