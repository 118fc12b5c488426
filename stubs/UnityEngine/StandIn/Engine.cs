// Stand-in driver for the Unity engine (not Unity API): runs frames, quits and resets the stand-in, sets input for tests.
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        public static void Step(float deltaTime = 1f / 60f)
        {
            Loop.mainThread ??= Thread.CurrentThread;
            Time.Advance(deltaTime);
            Application.DispatchQueuedLogs();
            Loop.CompleteOperations();
            Loop.RunStarts();
            // Runs every fixed step the new time covers, with no cap like Unity's
            // Time.maximumDeltaTime, so one long delta can run many FixedUpdate passes and physics
            // steps.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Loop.Broadcast(Loop.Msg.FixedUpdate);
                Rigidbody.Simulate(Time.fixedDeltaTime);
                Time.inFixedStep = false;
            }
            Loop.Broadcast(Loop.Msg.Update);
            Loop.RunCoroutines(false);
            Loop.Broadcast(Loop.Msg.LateUpdate);
            Loop.FlushDestroys(false);
            Loop.RunCoroutines(true);
            Loop.FlushDestroys(false);
            Input.EndFrame();
        }

        public static int Run(int maxFrames)
        {
            int frames = 0;
            while (frames < maxFrames && !Loop.quitRequested)
            {
                Step();
                frames++;
            }
            if (Loop.quitRequested)
            {
                Quit();
            }
            return frames;
        }

        public static void Quit()
        {
            Loop.Broadcast(Loop.Msg.OnApplicationQuit);
            foreach (GameObject go in Loop.objects.ToArray())
            {
                if (go.transform.parentT == null)
                {
                    Loop.DestroyNow(go);
                }
            }
            Loop.FlushDestroys(true);
        }

        public static void Reset()
        {
            Loop.mainThread = Thread.CurrentThread;
            // Objects are only flagged destroyed and dropped, with no OnDisable or OnDestroy of
            // the kind Unity sends on destruction.
            foreach (GameObject go in Loop.objects)
            {
                go.destroyed = true;
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                }
            }
            Loop.objects.Clear();
            Loop.behaviours.Clear();
            Loop.startQueue.Clear();
            Loop.coroutines.Clear();
            Loop.pendingDestroy.Clear();
            Loop.pendingOps.Clear();
            Application.Reset();
            Time.Reset();
            SceneManager.Reset();
            Input.Reset();
            Resources.Reset();
            Shader.globalKeywords.Clear();
            Screen.SetResolution(1920, 1080, false);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            RenderTexture.active = null;
        }

        public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);
        public static void SetButton(string buttonName, bool down) => Input.SetButton(buttonName, down);
    }
}
