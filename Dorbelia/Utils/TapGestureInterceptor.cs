using System;
using Xamarin.Forms;

namespace Dorbelia.Utils
{
    /// <summary>
    /// Counts single taps and fires TapCallback when NumberOfTaps arrive, each within CoolDownMs of
    /// the one before.
    /// </summary>
    public class TapGestureInterceptor
    {

        public TapGestureRecognizer GestureRecognizer { get; private set; }

        ///<summary>
        /// Called when specifed number of taps is done.
        ///</summary>
        public Action TapCallback;

        ///<summary>
        /// Called on each tap done. Intermediate taps will include.
        ///</summary>
        public Action EachTapCallback;

        ///<summary>
        /// Called when taping is aborted due to CoolDown time is not completed. It's quiet rare case.
        /// It is due to slow reaction.
        ///</summary>
        public Action OnTimeout;

        /// <summary>
        /// Number of taps required for TapCallback[default 1]
        /// </summary>
        public int NumberOfTaps = 1;


        ///<summary>
        /// Cooldown time in milliseconds. It should not exceeded this time between taps
        /// If exceeded then OnTimeOut will be called and counting will be started soon. 
        ///</summary>
        public int CoolDownMs
        {
            get
            {
                switch (Device.RuntimePlatform)
                {
                    case Device.UWP:
                        return 1000;
                    default:
                        return 450;
                }
            }
        }

        DateTime LastTapTime;
        public int TapCounter = 0;

        public TapGestureRecognizer Build()
        {
            // Each call makes a new recognizer, but all of them share TapCounter and LastTapTime.
            GestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1, };
            GestureRecognizer.Command = new Command(() =>
            {
                if (TapCounter == 0)
                {
                    TapCounter++;
                    LastTapTime = DateTime.Now;
                    if (TapCounter == NumberOfTaps)
                    {
                        TapCounter = 0;
                        TapCallback?.Invoke();
                        return;
                    }
                    EachTapCallback?.Invoke();
                    return;
                }

                var Now = DateTime.Now;
                global::Utils.Logger.WriteLine("Span is " + Now.Subtract(LastTapTime).TotalMilliseconds);
                // A late tap starts a new sequence as its first tap and fires OnTimeout instead of
                // EachTapCallback. Example on Android with NumberOfTaps 3: taps at 0, 300 and 600
                // ms fire TapCallback. A third tap 800 ms after the second restarts the count at
                // 1.
                if (Now.Subtract(LastTapTime).TotalMilliseconds > CoolDownMs)
                {
                    TapCounter = 1;
                    LastTapTime = Now;
                    OnTimeout?.Invoke();
                    return;
                }

                TapCounter++;
                LastTapTime = Now;
                if (TapCounter == NumberOfTaps)
                {
                    // Reset so that the next tap starts a fresh sequence.
                    TapCounter = 0;
                    TapCallback?.Invoke();
                    return;
                }

                EachTapCallback?.Invoke();
            });
            return GestureRecognizer;
        }
    }
}
