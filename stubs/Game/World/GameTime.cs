// Stand-in for Il2CppScheduleOne.GameTime: the in-game clock (24-hour time as HHMM).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 700;
        public int ElapsedDays;

        public bool IsEndOfDay
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => CurrentTime >= 400 && CurrentTime < 700;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTime(int _time, bool local = false) => CurrentTime = _time;
    }
}
