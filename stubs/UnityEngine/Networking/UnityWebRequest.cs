// Stand-in for Unity's UnityEngine.Networking web requests: file:// URLs are read for real on the next frame, other URLs fail.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal virtual void Receive(byte[] data)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// readable is ignored; Unity uses it to decide whether the texture keeps a CPU copy.
        /// </summary>
        public DownloadHandlerTexture(bool readable)
        {
        }

        public Texture2D texture { get; private set; }

        internal override void Receive(byte[] data)
        {
            Texture2D tex = new Texture2D(2, 2);
            texture = tex.LoadImage(data) ? tex : null;
        }
    }

    public class UploadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        readonly Uri uri;
        readonly DownloadHandler downloadHandler;

        /// <summary>
        /// method and uploadHandler are ignored, so every request only reads; Unity sends that
        /// method and upload body.
        /// </summary>
        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.uri = uri;
            this.downloadHandler = downloadHandler;
        }

        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return StandIn.Loop.NextFrame(() =>
            {
                if (!uri.IsFile || !File.Exists(uri.LocalPath))
                {
                    error = "Cannot connect to destination host";
                }
                else
                {
                    downloadHandler?.Receive(File.ReadAllBytes(uri.LocalPath));
                }
            }, new UnityWebRequestAsyncOperation { webRequest = this });
        }

        public void Dispose()
        {
        }
    }
}
