/*
 * Developer console that tails a log file into a pooled scrolling text view. It is toggled by a
 * key, and only when advanced function keys are enabled. Each press moves None to Client, Client
 * to Server when a server log path is known (otherwise back to None), and Server to None, with
 * CloseMenu tearing down the previous reader each time. A LogReader tails the file on a
 * thread-pool task and pushes lines into a thread-safe queue, which Update drains on the main
 * thread. ServerLogListener records the path of the first .txt file created in the server log
 * folder.
 */
using Welremex.UI;
using Welremex.Collections.Threadsafe;
using Shared;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

public class DevConsole : MonoBehaviour
{
    private enum EConsoleMode
    {
        None,
        Client,
        Server
    }

    private const string ServerLogPath = "gamedata/logs/server/";

    /// <summary>
    /// Only the last 64 KiB of an existing log are replayed when a reader opens; earlier lines are
    /// skipped.
    /// </summary>
    private const int LogReadbackLimitBytes = 65536;

    /// <summary>
    /// Polling delay at end of file; the wait on the token's handle returns early once cancellation
    /// is requested.
    /// </summary>
    private const int llWaitIntervalMs = 20;

    private class ServerLogListener
    {
        private FileSystemWatcher logWatcher;

        public string LogFileLocation { get; private set; }

        public ServerLogListener()
        {
            if (!Directory.Exists(ServerLogPath))
                Directory.CreateDirectory(ServerLogPath);

            logWatcher = new FileSystemWatcher(ServerLogPath, "*.txt");
            logWatcher.NotifyFilter = NotifyFilters.FileName;
            logWatcher.Created += LogWatcher_Created;
            logWatcher.EnableRaisingEvents = true;
        }

        public void Close()
        {
            logWatcher?.Dispose();
            logWatcher = null;
        }

        private void LogWatcher_Created(object sender, FileSystemEventArgs args)
        {
            if (logWatcher == null)
                return;

            // The first created file wins, and disposing the watcher stops further events from
            // changing the path.
            LogFileLocation = args.FullPath;
            logWatcher.Dispose();
            logWatcher = null;
        }
    }

    private class LogReader
    {
        private CancellationTokenSource cancelSource;

        private Task task;

        /// <summary>
        /// Reading starts immediately on a background task, and onReadLog runs on that task's
        /// thread, which is why DevConsole only enqueues there.
        /// </summary>
        public LogReader(string path, int maxBytesReadback, Action<string> onReadLog)
        {
            cancelSource = new CancellationTokenSource();
            var token = cancelSource.Token;
            var tokenWait = token.WaitHandle;

            task = Task.Run(() =>
            {
                try
                {
                    // FileShare.ReadWrite allows opening a log its writer still holds open.
                    using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(fs, Encoding.UTF8))
                    {
                        if (fs.Length > maxBytesReadback)
                        {
                            // Example: a 100,000-byte log seeks to byte 34,464, and the ReadLine
                            // below discards the probably partial line there.
                            fs.Seek(-maxBytesReadback, SeekOrigin.End);
                            reader.ReadLine();
                        }

                        string line = null;

                        while (!token.IsCancellationRequested)
                        {
                            line = reader.ReadLine();
                            // A null line means end of file for now; polling continues so lines
                            // appended later are still picked up.
                            if (line != null)
                                onReadLog(line);
                            else
                                tokenWait.WaitOne(llWaitIntervalMs);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, such as a missing file, ends this reader after logging, leaving
                    // the console open with no new lines.
                    Welremex.Log.WriteException("Exception reading log " + path + ":", e);
                }
            }, token);
        }

        /// <summary>
        /// Requests the loop to stop without waiting for the task to end; the reader is not
        /// reusable afterwards.
        /// </summary>
        public void Close()
        {
            cancelSource.Cancel();
            cancelSource.Dispose();
            cancelSource = null;
            task        = null;
        }
    }

    public Canvas ConsoleCanvas;

    public PooledScrollRectText TextParent;

    public string ClientLogPath { get; set; }

    private EConsoleMode consoleMode;

    private ServerLogListener logListener;

    private LogReader logReader;

    /// <summary>
    /// Hand-off from the reader task to Update on the main thread.
    /// </summary>
    private ThreadedQueue<string> logMessages = new ThreadedQueue<string>(16);

    /// <summary>
    /// Set once the TMP font is applied to the prototype, so CheckSetup does that work only once.
    /// </summary>
    private bool assignedFont;

    private void Start()
    {
        consoleMode   = EConsoleMode.None;
        assignedFont  = false;

        InputManager.RegisterKeyDown(EInputKey.ToggleDevConsole, ToggleConsole);
        InputManager.AllowKeyWhileGameMenu(EInputKey.ToggleDevConsole);
        InputManager.AllowKeyWhileMainMenu(EInputKey.ToggleDevConsole);
        InputManager.AllowKeyWhileTyping(EInputKey.ToggleDevConsole);

        CloseMenu();
    }

    private void Update()
    {
        // Lines queued while closed are not shown, and CloseMenu clears the queue anyway.
        if (consoleMode != EConsoleMode.None)
        {
            string newMessage;

            while (logMessages.TryDequeue(out newMessage))
            {
                TextParent.Implementation.AppendEntry(newMessage);
            }
        }
    }

    private void OnDestroy()
    {
        logReader?.Close();
        logListener?.Close();
    }

    /// <summary>
    /// Replaces any earlier listener, so only a server log created after this call is picked up.
    /// </summary>
    public void OnStartListeningForServer()
    {
        logListener?.Close();
        logListener = new ServerLogListener();
    }

    private void ToggleConsole()
    {
        if (!SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
            return;

        switch (consoleMode)
        {
            case EConsoleMode.None:
            {
                CloseMenu();

                OpenClient();

                break;
            }

            case EConsoleMode.Client:
            {
                // If no server log has appeared yet, pressing in client mode just closes the
                // console.
                CloseMenu();
                if (logListener?.LogFileLocation != null)
                    OpenServer();

                break;
            }

            case EConsoleMode.Server:
                CloseMenu();
                break;
        }
    }

    private void CloseMenu()
    {
        TextParent.Implementation.Clear();

        ConsoleCanvas.gameObject.SetActive(false);
        consoleMode = EConsoleMode.None;

        logReader?.Close();
        logReader = null;

        // Emptied after the reader is stopped so pending lines of the closed log are dropped.
        logMessages.Clear();
    }

    private void OpenClient()
    {
        CheckSetup();

        // Without a client log path the console stays hidden and the mode remains None.
        if (ClientLogPath == null)
            return;

        ConsoleCanvas.gameObject.SetActive(true);
        consoleMode = EConsoleMode.Client;

        logReader = new LogReader(ClientLogPath, LogReadbackLimitBytes, OnReceiveLogMessage);
    }

    private void OnReceiveLogMessage(string text)
    {
        logMessages.Enqueue(text);
    }

    private void OpenServer()
    {
        // Callers must ensure logListener.LogFileLocation is non-null, as ToggleConsole does.
        CheckSetup();

        ConsoleCanvas.gameObject.SetActive(true);
        consoleMode = EConsoleMode.Server;

        logReader = new LogReader(logListener.LogFileLocation, LogReadbackLimitBytes, OnReceiveLogMessage);
    }

    private void CheckSetup()
    {
        // The font may not exist yet, so the check repeats on each open until it does.
        if (!assignedFont && GameManager.Instance.AverageSansTMP != null)
        {
            TextParent.Prototype.GetComponent<TMP_Text>().font = GameManager.Instance.AverageSansTMP;
            assignedFont = true;
        }
    }
}
