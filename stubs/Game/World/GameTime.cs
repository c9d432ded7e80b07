// Stand-in for Il2CppScheduleOne.GameTime: the in-game clock (24-hour time as HHMM), which runs with
// the frames at one game minute a second; at midnight a day has passed.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public const float MinutesPerSecond = 1f;
        public int CurrentTime = 700;
        public int ElapsedDays;
        float minutes;

        public bool IsEndOfDay
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => CurrentTime >= 400 && CurrentTime < 700;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTime(int _time, bool local = false) => CurrentTime = _time;

        void Update()
        {
            for (minutes += Time.deltaTime * MinutesPerSecond; minutes >= 1f; minutes--)
            {
                CurrentTime = CurrentTime % 100 == 59 ? (CurrentTime / 100 + 1) * 100 % 2400 : CurrentTime + 1;
                if (CurrentTime == 0) ElapsedDays++;
            }
        }
    }
}
