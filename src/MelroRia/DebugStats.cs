/*
 * Collects runtime statistics and shows them as text lines and scrolling graphs. Static setters
 * record values into arrays and mark them changed, and `Update` pushes only the changed numbers
 * into `Text` labels. Each graph is fed either a value set through `SetStat` or the share of the
 * last frame that its stopwatch ran between `StartGraph` and `StopGraph`. `Start` builds one label
 * per `NumberType`, plus one label and one `Graph` clone per `GraphType`. Setters ignore input
 * while `IsRunning` is false, and the stopwatch calls start or stop nothing until `Start` sets
 * `IsInitialized`.
 */
using System;
using System.Diagnostics;
using Shared.Networking;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace MelroRia {
    public class DebugStats : MonoBehaviour {
        /// <summary>
        /// Length of the previous frame in `Stopwatch` ticks, taken from `frameTimer` in `Update`.
        /// It is the denominator for the watch-based graph fractions.
        /// </summary>
        public static long frameTicks = 10000;
        private static readonly Stopwatch frameTimer = new Stopwatch();

        /// <summary>
        /// Gates every setter. `Toggle` and `Start` set it from the object's active state, and
        /// `Update` sets it to true.
        /// </summary>
        private static bool IsRunning = false;
        private static bool IsInitialized = false;

        private static Font textFont;

        /// <summary>
        /// Each array below is indexed by the enum value cast to int, so the enum members must be
        /// numbered 0 to count-1.
        /// </summary>
        private static readonly int graphCount = Enum.GetValues(typeof(GraphType)).Length;
        private static readonly Graph[] graphItems = new Graph[graphCount];
        private static readonly bool[] graphUpdatable = new bool[graphCount];
        private static readonly double[] graphValue = new double[graphCount];
        /// <summary>
        /// One watch per graph, summing the time between `StartGraph` and `StopGraph` calls. Every
        /// access locks the watch itself, so those calls can't interleave with `Update`'s
        /// read-and-reset.
        /// </summary>
        private static readonly Stopwatch[] graphWatches = new Stopwatch[graphCount];

        private static readonly int numberCount = Enum.GetValues(typeof(NumberType)).Length;
        private static readonly Text[] numberItems = new Text[numberCount];
        /// <summary>
        /// Dirty flags, so `Update` reformats only the labels whose value changed.
        /// </summary>
        private static readonly bool[] numberValueChanged = new bool[numberCount];
        private static readonly double[] numberValue = new double[numberCount];

        private static DebugStats instance;
        /// <summary>
        /// Estimated panel height: 13 px per number line and 63 px per graph. For example, 3
        /// numbers and 2 graphs give 39 + 126 = 165.
        /// </summary>
        private static int desiredHeight;

        /// <summary>
        /// Template cloned once per graph in `Start`, then destroyed.
        /// </summary>
        public GameObject graphPrototype;

        /// <summary>
        /// Looks up the instance lazily, including inactive children, because the panel may be
        /// hidden. It then flips its active state and copies that state into `IsRunning`, so stats
        /// stop being recorded while hidden. Without an "InGameMenu" object holding the component,
        /// nothing happens.
        /// </summary>
        public static void Toggle() {
            if (instance == null) {
                GameObject UIroot = GameObject.Find("InGameMenu");
                if (UIroot != null) {
                    instance = UIroot.GetComponentInChildren<DebugStats>(true);
                }
            }

            if (instance != null) {
                instance.gameObject.SetActive(!instance.gameObject.activeSelf);
                IsRunning = instance.gameObject.activeSelf;
            }
        }

        void Start() {
            instance = this;

            textFont = Font.CreateDynamicFontFromOSFont("Arial", 14);

            desiredHeight = 0;
            desiredHeight += numberCount * 13;
            for (int i = 0; i < numberCount; i++) {
                GameObject gameObject = new GameObject();
                gameObject.transform.SetParent(transform);

                Text text = gameObject.AddComponent<Text>();
                text.supportRichText = false;
                // Each label starts by showing 0 until the first change.
                text.text = string.Format("{0} = {1}", (NumberType) i, 0);
                text.font = textFont;
                numberItems[i] = text;
            }

            desiredHeight += graphCount * 63;
            for (int i = 0; i < graphCount; i++) {
                // `StartGraph` or `StopGraph` may already have filled the array before `Start`
                // ran, so only empty slots get a new watch.
                if (graphWatches[i] == null) {
                    graphWatches[i] = new Stopwatch();
                }

                GameObject textGameObject = new GameObject();
                textGameObject.transform.SetParent(transform);

                Text text = textGameObject.AddComponent<Text>();
                text.text = string.Format("Graph: {0}", (GraphType) i);
                text.font = textFont;

                // The clone is activated explicitly, since the template itself may be inactive.
                GameObject graphGameObject = Instantiate<GameObject>(graphPrototype, transform);
                graphGameObject.SetActive(true);

                graphItems[i] = graphGameObject.GetComponent<Graph>();
            }

            // Destroyed after cloning so the template isn't shown as an extra graph.
            Destroy(graphPrototype);

            IsInitialized = true;
            IsRunning = gameObject.activeSelf;
        }

        /// <summary>
        /// Stops `frameTimer` first, because it has run since the end of the previous `Update`.
        /// That makes `frameTicks` one whole frame. The timer is restarted only at the very end.
        /// </summary>
        void Update() {
            IsRunning = true;
            frameTimer.Stop();
            frameTicks = frameTimer.ElapsedTicks;
            SetStat(NumberType.ReceivedBytes, NetworkStatistics.BytesReceived);
            SetStat(NumberType.SendBytes, NetworkStatistics.BytesSent);
            // 1048576 bytes per MB. For example, 52428800 bytes gives 50.
            SetStat(NumberType.MonoMemoryUsedMB, GC.GetTotalMemory(false) / 1048576.0);
            // 100ms maps to a full graph, e.g. 16.6ms gives 0.166.
            SetStat(GraphType.FrameTime, frameTimer.Elapsed.TotalMilliseconds / 100.0);
            for (int i = 0; i < numberCount; i++) {
                if (numberValueChanged[i]) {
                    numberItems[i].text = string.Format("{0} = {1}", (NumberType) i, numberValue[i]);
                    numberValueChanged[i] = false;
                }
            }

            // A value set through `SetStat` takes priority. Otherwise the graph plots the watch's
            // share of the frame: 2500 ticks over a `frameTicks` of 10000 gives 0.25. If
            // `frameTicks` is 0, the graph gets no value this frame.
            for (int i = 0; i < graphCount; i++) {
                if (graphUpdatable[i]) {
                    graphItems[i].AddValue(graphValue[i]);
                    graphUpdatable[i] = false;
                } else if (frameTicks > 0) {
                    Stopwatch watch = graphWatches[i];
                    long ticksUsed;
                    // The watch's running state is saved first.
                    lock (watch) {
                        // Stop, get time, reset and restart the watch
                        bool isWatchRunning = watch.IsRunning;
                        watch.Stop();
                        ticksUsed = watch.ElapsedTicks;
                        watch.Reset();
                        // A watch that was running is restarted, so an interval still open between
                        // `StartGraph` and `StopGraph` keeps counting into the next frame.
                        if (isWatchRunning) {
                            watch.Start();
                        }
                    }

                    graphItems[i].AddValue(((double) ticksUsed) / ((double) frameTicks));
                }
            }

            // Restarted last, so the next `frameTicks` covers the time until the next `Update`.
            frameTimer.Reset();
            frameTimer.Start();
        }

        /// <summary>
        /// The value is a fraction of graph height, and `Graph.AddValue` clamps anything at or
        /// above 1. An unchanged value leaves the flag clear, so that frame the graph falls back to
        /// its watch.
        /// </summary>
        public static void SetStat(GraphType t, double value) {
            if (!IsRunning) {
                return;
            }

            int index = (int) t;
            if (graphValue[index] != value) {
                graphUpdatable[index] = true;
                graphValue[index] = value;
            }
        }

        /// <summary>
        /// If the slot is still empty, the whole array is filled. Several start/stop pairs within
        /// one frame add up, since `Stop` doesn't reset the elapsed time.
        /// </summary>
        public static void StartGraph(GraphType t) {
            int index = (int) t;
            if (graphWatches[index] == null) {
                for (int i = 0; i < graphWatches.Length; i++) {
                    graphWatches[i] = new Stopwatch();
                }
            }

            if (IsInitialized) {
                lock (graphWatches[index]) {
                    graphWatches[index].Start();
                }
            }
        }

        /// <summary>
        /// Same lazy filling as `StartGraph`. Stopping only pauses the watch, and `Update` reads
        /// and resets it.
        /// </summary>
        public static void StopGraph(GraphType t) {
            int index = (int) t;
            if (graphWatches[index] == null) {
                for (int i = 0; i < graphWatches.Length; i++) {
                    graphWatches[i] = new Stopwatch();
                }
            }

            if (IsInitialized) {
                lock (graphWatches[index]) {
                    graphWatches[index].Stop();
                }
            }
        }

        /// <summary>
        /// Adds to a running total that is never cleared here, and always marks the number changed.
        /// </summary>
        public static void IncrementStat(NumberType t, int amount = 1) {
            if (!IsRunning) {
                return;
            }

            int index = (int) t;
            numberValue[index] += amount;
            numberValueChanged[index] = true;
        }

        /// <summary>
        /// Rounds to 2 decimals with midpoints away from zero, for example 0.125 to 0.13. Comparing
        /// after rounding means changes smaller than that don't redraw the label.
        /// </summary>
        public static void SetStat(NumberType t, double value) {
            if (!IsRunning) {
                return;
            }

            int index = (int) t;
            value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            if (numberValue[index] != value) {
                numberValueChanged[index] = true;
                numberValue[index] = value;
            }
        }
    }
}
