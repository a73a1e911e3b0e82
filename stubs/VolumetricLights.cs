// Stand-in for the volumetric lighting package: the light that renders each LateUpdate, and the beam it draws.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VolumetricLights
{
    public sealed class VolumetricLight : MonoBehaviour
    {
        /// <summary>Renders the light; nothing is drawn here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }

    public sealed class VolumetricLightBeam : MonoBehaviour
    {
        public float intensity { get; set; }
        public float range { get; set; }
    }
}
