// Stand-in for Funly Sky Studio as the IL2CPP game exposes it (Il2CppFunly.SkyStudio): the sky's time
// of day, weather and cloud settings are kept as state; nothing is drawn.
using UnityEngine;

namespace Il2CppFunly.SkyStudio
{
    public class SkyMaterialController
    {
        public float CloudDensity { get; set; } = 0.25f;
        public float CloudAlpha { get; set; } = 1f;
        public float CloudSpeed { get; set; } = 0.1f;
    }

    public class RainDownfallController : MonoBehaviour
    {
    }

    public class LightningController : MonoBehaviour
    {
    }

    public class WeatherController : MonoBehaviour
    {
        public RainDownfallController rainDownfallController;
        public LightningController lightningController;
    }

    public class TimeOfDayController : MonoBehaviour
    {
        public static TimeOfDayController instance;

        public WeatherController weatherController;
        public SkyMaterialController m_SkyMaterialController = new SkyMaterialController();

        public void Awake()
        {
            instance = this;
        }

        public void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
