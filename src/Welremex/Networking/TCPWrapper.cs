/*
 * Frames and exchanges length-prefixed packets over a TCP socket. SendPacket packs outgoing
 * packets into pooled ByteBuilder buffers, and Flush or Update moves a buffer to a per-wrapper
 * queue. One static background thread serves every wrapper and drains those queues with SendAsync,
 * keeping one buffer in flight per wrapper, guarded by tcpSocketArgsState. TryReadPacket polls
 * incoming data: it reads a 4-byte length header, then gathers the body across calls without
 * blocking. Close only marks the wrapper, and the sending thread tears the socket down once its
 * queue is empty.
 */
using Welremex;
using Welremex.Threading;
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace Welremex.Networking
{
    public class TCPWrapper
    {
        /// <summary>
        /// Requested kernel send and receive buffer size in bytes (128 KB), applied in SetupSocket.
        /// </summary>
        const int WINDOW_SIZE = 131072;
        /// <summary>
        /// Byte threshold for a write buffer: SendPacket queues the current buffer when adding a
        /// packet would reach it, and queues at once any single packet at least this large.
        /// </summary>
        const int BUFFER_SIZE = 65536;

        /// <summary>
        /// NoResult means no complete packet is available yet; partial progress is kept for the
        /// next call.
        /// </summary>
        public enum SocketResult
        {
            Success,
            NoResult,
            Disconnected
        }

        public Socket Client { get; private set; }

        BinaryReader clientReader;
        
        /// <summary>
        /// Buffer SendPacket is appending to; null after each flush until the next packet takes a
        /// pooled one from Buffers.
        /// </summary>
        ByteBuilder writeBuffer;
        int writeBufferLength;
        /// <summary>
        /// Filled buffers waiting for the sending thread, in send order; locked because the caller
        /// of SendPacket and the sending thread both touch it.
        /// </summary>
        Queue<ByteBuilder> BuffersToFlush = new Queue<ByteBuilder>(3);

        /// <summary>
        /// Announced body length of the packet being received; 0 means the next bytes to read are a
        /// length header.
        /// </summary>
        int IncomingPacketSize;
        int IncomingPacketRead;
        ByteBuilder IncomingPacket;

        /// <summary>
        /// Buffer currently handed to SendAsync; it stays referenced until IO_Completed returns it,
        /// and the sending thread dequeues another only while this is null.
        /// </summary>
        ByteBuilder BufferBeingFlushed;

        /// <summary>
        /// Once set, connecting, sending and reading fail, and the sending thread shuts the socket
        /// down after the queued buffers are gone.
        /// </summary>
        bool QueueClose;

        SocketAsyncEventArgs tcpSocketArgs;
        /// <summary>
        /// 0 when idle, 1 while the sending thread has claimed the wrapper or a send on
        /// tcpSocketArgs is in flight; switched only by Interlocked.CompareExchange, so the single
        /// SocketAsyncEventArgs is reused only after its send completes.
        /// </summary>
        int tcpSocketArgsState;

        #region TCP stuff
        public TCPWrapper()
        {
            // A fresh socket has no stream yet; Connect must succeed before packets can be read or
            // the wrapper joins the sending thread.
            Client = new Socket(SocketType.Stream, ProtocolType.Tcp);
            SetupSocket();
        }

        public TCPWrapper(Socket client)
        {
            Client = client;
            SetupSocket();
            // The stream does not own the socket, so closing clientReader during teardown leaves
            // the socket to the explicit Shutdown and Close there.
            SetStream(new NetworkStream(client, false));
        }

        void SetupSocket()
        {
            Client.ReceiveBufferSize = WINDOW_SIZE;
            Client.SendBufferSize = WINDOW_SIZE;
            // Disables Nagle batching; packets are already coalesced into write buffers here.
            Client.NoDelay = true;
            // Linger on with a zero timeout makes Close reset the connection at once and drop
            // unsent data; teardown runs only when no buffer is queued or in flight.
            Client.LingerState = new LingerOption(true, 0);
            tcpSocketArgs = new SocketAsyncEventArgs();
            tcpSocketArgs.Completed += IO_Completed;
            tcpSocketArgs.UserToken = this;
        }

        /// <summary>
        /// Completion of a send on tcpSocketArgs, raised by the socket or called directly by the
        /// sending thread when SendAsync finishes synchronously (sender is then null). It returns
        /// the sent buffer and releases the claim on tcpSocketArgsState so the next queued buffer
        /// can go out.
        /// </summary>
        void IO_Completed(object sender, SocketAsyncEventArgs e)
        {
            SocketAsyncOperation op = e.LastOperation;
            if (op == SocketAsyncOperation.Send)
            {
                if (!(e.UserToken is TCPWrapper wrapper))
                {
                    return;
                }

                if (e.SocketError == SocketError.Success)
                {
                    ByteBuilder.Return(BufferBeingFlushed);
                    BufferBeingFlushed = null;
                    if (Interlocked.CompareExchange(ref wrapper.tcpSocketArgsState, 0, 1) != 1)
                        Log.WriteError("Unexpected tcpSocketArgsState");
                    // Wakes the sending thread early instead of letting it wait out its 5 ms
                    // timeout.
                    if (BuffersToFlush.Count > 0)
                        SendingThread.AutoResetEvent.Set();
                }
                else
                {
                    // A failed send marks the wrapper for closing; the buffer is dropped, not
                    // retried.
                    if (!wrapper.QueueClose)
                    {
                        Log.Write(string.Format("Closing socket due to error; {0}", e.SocketError));
                        wrapper.QueueClose = true;
                    }
                    ByteBuilder.Return(BufferBeingFlushed);
                    BufferBeingFlushed = null;
                    if (Interlocked.CompareExchange(ref wrapper.tcpSocketArgsState, 0, 1) != 1)
                        Log.WriteError("Unexpected tcpSocketArgsState");
                }
            }
            else
            {
                // Only sends are started on tcpSocketArgs, so any other operation is unexpected.
                throw new ArgumentException("The last operation completed on the socket was not a receive or send");
            }
        }

        /// <summary>
        /// Blocking connect; an exception, a closing wrapper or a torn-down socket yields false. On
        /// success the stream is set up and the wrapper is registered with the sending thread.
        /// </summary>
        public bool Connect(IPAddress address, int port)
        {
            if (QueueClose)
                return false;
            try
            {
                if (Client == null)
                    return false;

                Client.Connect(address, port);

                SetStream(new NetworkStream(Client, false));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Same as the IPAddress overload, but Socket.Connect resolves the host string.
        /// </summary>
        public bool Connect(string address, int port)
        {
            if (QueueClose)
                return false;
            try
            {
                if (Client == null)
                    return false;

                Client.Connect(address, port);

                SetStream(new NetworkStream(Client, false));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues the partly filled write buffer, if any, so packets below the flush threshold
        /// still get sent; returns false once the connection is closing or lost.
        /// </summary>
        public bool Update()
        {
            if (QueueClose)
                return false;
            try
            {
                if (IsConnected)
                {
                    if (writeBuffer != null)
                        return Flush();
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsConnected
        {
            get { return !QueueClose && Client != null && Client.Connected; }
        }

        /// <summary>
        /// Pending packets are queued before QueueClose is set, since Flush refuses afterwards; the
        /// sending thread shuts the socket down later.
        /// </summary>
        public void Close()
        {
            if (QueueClose)
                return;
            if (Client != null)
            {
                try
                {
                    if (writeBuffer != null && Client.Connected)
                        Flush();
                }
                catch (Exception)
                {
                }
                finally
                {
                    QueueClose = true; //reset these so we don't end up with some infinite resend loop. 
                    Log.Write("Closing socket (called Close())");
                }
            }
        }
        #endregion

        #region Networking
        public bool SendPacket(byte[] data)
        {
            return !QueueClose && SendPacket(data, data.Length);
        }

        /// <summary>
        /// Sends only the written bytes: the backing array from GetBuffer may be longer than
        /// Length.
        /// </summary>
        public bool SendPacket(ByteBuilder b)
        {
            byte[] data = b.UsedMemoryStream.GetBuffer();
            int len = (int)b.UsedMemoryStream.Length;
            return SendPacket(data, len);
        }
 
        /// <summary>
        /// Appends a length prefix and the data to writeBuffer. Null or empty data succeeds without
        /// writing anything.
        /// </summary>
        public bool SendPacket(byte[] data, int dataLength)
        {
            if (data == null || dataLength == 0)
                return true;
            if (QueueClose)
                return false;
            try
            {
                if (Client == null || !Client.Connected)
                    return false;

                if (writeBuffer == null)
                    writeBuffer = Buffers.Get();
                else
				{
					// Example: 60000 bytes buffered plus a 6000-byte packet gives 66000 >= 65536,
					// so the old buffer is queued and the packet starts a new one.
					if (writeBuffer .UsedMemoryStream. Length + dataLength >= BUFFER_SIZE)
					{
						if ( ! Flush())
							return false;
						writeBuffer = Buffers.Get();
					}
				}

                writeBuffer.Write(dataLength);
                writeBuffer.Write(data, 0, dataLength);

                // A packet of at least BUFFER_SIZE, e.g. 70000 bytes, already sits alone in a new
                // buffer and is queued right away.
                if (dataLength >= BUFFER_SIZE)
					if ( ! Flush())
						return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //tryes recieving a packet from the connection. result is : 0 = succes, 1 = no packet to read, 2 = error, close connection.
        //s4, s3, s2, s1, byte 1, byte 2 etc
        public SocketResult TryReadPacket(ByteReader reader)
        {
            if (QueueClose)
                return SocketResult.Disconnected;
            try
            {
                if (Client == null || !Client.Connected)
                    return SocketResult.Disconnected;

                // Header phase: the 4-byte little-endian length is read only when all 4 bytes are
                // already available, so ReadInt32 does not block.
                if (IncomingPacketSize == 0) //new packet!
                {
                    if (Client.Available >= 4) //start new packet
                    {
                        IncomingPacketSize = clientReader.ReadInt32();
                        // A negative length cannot describe a packet and ends the connection.
                        if (IncomingPacketSize < 0)
                        {
                            IncomingPacketSize = 0;
                            return SocketResult.Disconnected;
                        }
                        if (IncomingPacket == null)
                            IncomingPacket = ByteBuilder.Get();
                        else
                            IncomingPacket.Reset();
                        IncomingPacketRead = 0;
                        // Recurses into the body phase to take whatever body bytes have arrived; a
                        // zero length leaves IncomingPacketSize at 0, so that header is consumed
                        // and the next header is tried.
                        return TryReadPacket(reader);
                    }
                    return SocketResult.NoResult; //no packet.
                }

                int toRead;
                // Body phase: reads no more than the remaining body and no more than the socket
                // holds, so Receive does not wait; e.g. size 1000, 600 read, 250 available gives
                // toRead 250.
                while ((toRead = Math.Min(IncomingPacketSize - IncomingPacketRead, Client.Available)) > 0)
                {
                    GrowIncomingPacket(IncomingPacketRead + toRead);
                    // Bytes land directly in the builder's backing array at the current offset,
                    // which GrowIncomingPacket has just made large enough.
                    int hasRead = Client.Receive(IncomingPacket.UsedMemoryStream.GetBuffer(), IncomingPacketRead, toRead, SocketFlags.None);
                    // Zero bytes from Receive means the peer closed the connection.
                    if (hasRead == 0)
                        return SocketResult.Disconnected;

                    IncomingPacketRead += hasRead;
                    if (IncomingPacketRead == IncomingPacketSize)
                    {
                        // The reader gets the builder's backing array; IncomingPacket is then
                        // dropped rather than reset, so the next header takes a builder from
                        // ByteBuilder.Get.
                        reader.SetData(IncomingPacket.UsedMemoryStream.GetBuffer(), 0, IncomingPacketSize);
                        IncomingPacketRead = 0;
                        IncomingPacketSize = 0;
                        IncomingPacket = null;
                        return SocketResult.Success;
                    }
                }
                return SocketResult.NoResult;
            }
            catch (Exception)
            {
                // Any exception, including from ReadInt32 or Receive, counts as a lost connection.
                return SocketResult.Disconnected;
            }
        }

        //grows the incoming packet buffer along with the data that has actually arrived, up to the announced packet size.
        void GrowIncomingPacket(int needed)
        {
            // Example: capacity 256, needed 300, announced size 400: target is max(300, 512) =
            // 512, capped to 400. Long math keeps capacity * 2 from overflowing int.
            int capacity = IncomingPacket.UsedMemoryStream.Capacity;
            if (capacity >= needed)
                return;
            long target = Math.Max((long)needed, (long)capacity * 2);
            IncomingPacket.EnsureCapacity((int)Math.Min(IncomingPacketSize, target));
        }

        /// <summary>
        /// Moves writeBuffer to the send queue and wakes the sending thread; it never writes to the
        /// socket itself.
        /// </summary>
        bool Flush()
        {
            if (QueueClose)
                return false;
            try
            {
                if (Client == null || !Client.Connected)
                    return false;

                if (writeBuffer != null)
                {
                    lock (BuffersToFlush)
                    {
                        BuffersToFlush.Enqueue(writeBuffer);
                        writeBuffer = null;
                    }
                    SendingThread.AutoResetEvent.Set();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// The reader is used only for packet headers; registering here starts the shared sending
        /// thread on first use.
        /// </summary>
        void SetStream(NetworkStream s)
        {
            clientReader = new BinaryReader(s);
            StartThreadIfNeeded();
        }

        #region Static sending thread
        /// <summary>
        /// Wrappers scanned by the sending thread; entries leave when their socket is gone or after
        /// teardown.
        /// </summary>
        static List<TCPWrapper> AllWrappers = new List<TCPWrapper>();
        /// <summary>
        /// Shared pool of write buffers; its lambdas create, Reset and dispose ByteBuilder
        /// instances.
        /// </summary>
        static ThreadedObjectPool<ByteBuilder> Buffers = new ThreadedObjectPool<ByteBuilder>(() => { return new ByteBuilder(); }, 32, (ByteBuilder b) => { b.Reset(); }, (ByteBuilder b) => { b.UsedMemoryStream.Dispose(); });

        /// <summary>
        /// One background thread for all wrappers, created lazily in StartThreadIfNeeded.
        /// </summary>
        static ThreadSafeQuitWrapper SendingThread;

        void StartThreadIfNeeded()
        {
            // Only logs; the wrapper is registered anyway, and the sending thread removes it if
            // its socket is not connected.
            if (!IsConnected)
                Log.WriteWarning("Socket not connected yet!");

            lock (AllWrappers)
            {
                if (!AllWrappers.Contains(this))
                    AllWrappers.Add(this);
            }

            if (SendingThread == null)
            {
                lock (Buffers) //we use buffers as lock object, since it's a bit random anyway.
                {
                    // Checked again under the lock so two wrappers set up at once create only one
                    // thread.
                    if (SendingThread == null)
                        SendingThread = new ThreadSafeQuitWrapper("tcp sending", TCPSending, ThreadSafeQuitWrapper.EQuitType.Automatic, System.Threading.ThreadPriority.Normal);
                }
            }
        }

        /// <summary>
        /// For each wrapper not already busy, claims tcpSocketArgsState and then either starts
        /// sending its next queued buffer or, when it is closing and drained, tears it down. Passes
        /// repeat while any send was started, then the thread waits up to 5 ms or until a flush or
        /// completion signals it.
        /// </summary>
        static bool TCPSending(ThreadSafeQuitWrapper threadWrapper)
        {
            MelroRia.DebugStats.StartGraph(MelroRia.GraphType.NetworkTCPSending);
            bool foundWork = true;
            while (foundWork && !Application.IsQuitQueued)
            {
                foundWork = false;

                // Count is read without the lock, so the index is checked again inside it in case
                // the list shrank.
                var amountToCheck = AllWrappers.Count;

                for (int i = 0; i < amountToCheck; i++)
                {
                    TCPWrapper thisWrapper;
                    lock (AllWrappers)
                    {
                        if (i >= AllWrappers.Count)
                            continue;
                        thisWrapper = AllWrappers[i];
                        if (thisWrapper.Client == null || !thisWrapper.Client.Connected)
                        {
                            AllWrappers.RemoveAt(i);
                            continue;
                        }
                    }
                    // A wrapper whose send is still in flight has state 1 and is skipped this
                    // pass.
                    if (Interlocked.CompareExchange(ref thisWrapper.tcpSocketArgsState, 1, 0) == 0)
                    {
                        if (thisWrapper.BufferBeingFlushed == null)
                        {
                            lock (thisWrapper.BuffersToFlush)
                            {
                                if (thisWrapper.BuffersToFlush.Count > 0)
                                {
                                    thisWrapper.BufferBeingFlushed = thisWrapper.BuffersToFlush.Dequeue();
                                }
                            }
                        }

                        if (thisWrapper.BufferBeingFlushed == null)
                        {
                            //done sending.
                            if (thisWrapper.QueueClose)
                            {
                                lock (AllWrappers)
                                    AllWrappers.RemoveAt(i);
                                thisWrapper.clientReader.Close();
                                thisWrapper.clientReader = null;
                                Buffers.Return(thisWrapper.writeBuffer);
                                thisWrapper.writeBuffer = null;
                                thisWrapper.Client.Shutdown(SocketShutdown.Both);
                                thisWrapper.Client.Close();
                                thisWrapper.Client = null;
                            }
                            // Releases the claim taken above; when a send is started instead,
                            // IO_Completed releases it.
                            if (Interlocked.CompareExchange(ref thisWrapper.tcpSocketArgsState, 0, 1) != 1)
                                Log.WriteError("Unexpected tcpSocketArgsState");
                        }
                        else
                        {
                            try
                            {
                                foundWork = true;
                                thisWrapper.tcpSocketArgs.SetBuffer(thisWrapper.BufferBeingFlushed.UsedMemoryStream.GetBuffer(), 0, (int)thisWrapper.BufferBeingFlushed.UsedMemoryStream.Length);

                                // SendAsync returns false when the send completed synchronously;
                                // no Completed event fires then, so the handler is called by hand.
                                if (!thisWrapper.Client.SendAsync(thisWrapper.tcpSocketArgs))
                                    thisWrapper.IO_Completed(null, thisWrapper.tcpSocketArgs);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }
            MelroRia.DebugStats.StopGraph(MelroRia.GraphType.NetworkTCPSending);
            threadWrapper.AutoResetEvent.WaitOne(5);
            return true;
        }
        #endregion
    }
}
