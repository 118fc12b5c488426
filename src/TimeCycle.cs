/*
 * Drives the scene's sky clock from time updates that arrive in bursts, and holds shadow settings
 * for the sky's light until a sky exists. UpdateTime records a start and a target tick value and
 * restarts a stopwatch. Each frame, Update moves the sky's ticks toward the target during the
 * first second, then keeps advancing at the given real-seconds-per-hour rate. The shadow setters
 * either write to the light at once or queue the value for Update, and the main-menu Reset makes
 * the next update start without animation.
 */
using static ModLoader;
using NPC;
using Welremex;
using Welremex.Threading;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

[ModManager]
public class TimeCycle : MonoBehaviour
{
    const float MoonRise = 23;
    const float MoonSet = 4f;
    const float MoonTop = 1.5f;
    const float SunRise = 4f;
    const float SunSet = 23;
    const float SunTop = 13.5f;

    /// <summary>
    /// Endpoints of the interpolation, in sky ticks; a zero TicksPrevious marks that no update has
    /// arrived since Reset.
    /// </summary>
    static long TicksNow = 0;
    static long TicksPrevious = 0;
    static float RealSecondsPerFakeHour;

    static Material activeSkybox;

    static Stopwatch TimeSinceUpdate;

    public static bool IsSun
    {
        get { return TOD_Sky.Instance.IsDay; }
    }

    //some settings do not take effect instantly
    //so we keep track in this class if they should get a specific update
    private static bool ShouldUpdateSettings;
    /// <summary>
    /// Pending values. Null means nothing is queued, so Update leaves that light property
    /// untouched.
    /// </summary>
    private static LightShadowResolution? NewShadowResolution;
    private static LightShadows? NewShadowsState;
    private static float? NewShadowBias;

    /// <summary>
    /// Applies at once if the sky exists. Otherwise the value is queued for the next Update, and a
    /// second call before then overwrites it.
    /// </summary>
    public static void SetShadowResolution(LightShadowResolution shadowRes)
    {
        if(TOD_Sky.Instance == null)
        {
            ShouldUpdateSettings = true;
            NewShadowResolution = shadowRes;
        }
        else
        {
            TOD_Sky.Instance.Components.LightSource.shadowResolution = shadowRes;
        }
    }

    public static void SetShadows(LightShadows state)
    {
        if(TOD_Sky.Instance == null)
        {
            ShouldUpdateSettings = true;
            NewShadowsState = state;
        }
        else
        {
            TOD_Sky.Instance.Components.LightSource.shadows = state;
        }
    }

    public static void SetShadowBias(float bias)
    {
        if(TOD_Sky.Instance == null)
        {
            ShouldUpdateSettings = true;
            NewShadowBias = bias;
        }
        else
        {
            TOD_Sky.Instance.Components.LightSource.shadowBias = bias;
        }
    }

    public static void UpdateTime(long ticks, float secondsPerHour)
    {
        // On the first call after Reset, or with no sky, the start equals the new value, so
        // nothing is animated. Otherwise it starts from the ticks the sky shows now, so a late
        // update doesn't snap back.
        if (TicksPrevious == 0 || TOD_Sky.Instance == null)
        {
            TicksPrevious = ticks;
        }
        else
        {
            TicksPrevious = TOD_Sky.Instance.Cycle.Ticks;
        }

        TicksNow = ticks;
        RealSecondsPerFakeHour = secondsPerHour;

        if (TimeSinceUpdate == null)
        {
            TimeSinceUpdate = new Stopwatch();
        }

        // Restarting the stopwatch makes the interpolation in Update run over the first second
        // after each call.
        TimeSinceUpdate.Reset();
        TimeSinceUpdate.Start();

        // A gap larger than this is jumped to directly rather than animated through.
        if (Math.Abs(TicksNow - TicksPrevious) > 108000000000)
        {
            TicksPrevious = TicksNow;
        }
    }

    private void Update()
    {
        if(ShouldUpdateSettings)
        {
            // Writes only the values that were set while there was no sky.
            if (NewShadowResolution.HasValue)
                TOD_Sky.Instance.Components.LightSource.shadowResolution = NewShadowResolution.Value;
            if (NewShadowsState.HasValue)
                TOD_Sky.Instance.Components.LightSource.shadows = NewShadowsState.Value;
            if (NewShadowBias.HasValue)
                TOD_Sky.Instance.Components.LightSource.shadowBias = NewShadowBias.Value;

            NewShadowResolution = null;
            NewShadowsState = null;
            NewShadowBias = null;
            ShouldUpdateSettings = false;
        }

        if (TimeSinceUpdate != null && TimeSinceUpdate.IsRunning)
        {
            double secondsSinceUpdate = TimeSinceUpdate.Elapsed.TotalSeconds;

            if (secondsSinceUpdate >= 1.0)
            {
                // Past one second this extrapolates from TicksNow. With 60 seconds per hour and
                // 1.5 s elapsed, 0.5/60 hours × 3.6E+10 = 3×10^8 ticks are added. At exactly 1 s
                // both branches give TicksNow.
                TOD_Sky.Instance.Cycle.Ticks = TicksNow + (long)(1f / RealSecondsPerFakeHour * (secondsSinceUpdate - 1.0) * 3.6E+10);
            }
            else
            {
                // Inside the first second, 0.25 s elapsed puts the sky a quarter of the way from
                // TicksPrevious to TicksNow.
                TOD_Sky.Instance.Cycle.Ticks = (long)Math.Lerp(TicksPrevious, TicksNow, secondsSinceUpdate);
            }
            MelroRia.DebugStats.SetStat(MelroRia.NumberType.TimeSinceHeartBeat, secondsSinceUpdate);
        }

        MelroRia.DebugStats.SetStat(MelroRia.NumberType.DayTime, TOD_Sky.Instance.Cycle.Hour);
    }

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.resettime")]
    static void Reset()
    {
        TicksPrevious = 0;
    }
}
