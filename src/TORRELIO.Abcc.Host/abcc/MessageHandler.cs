/*
 * Keeps a TCP connection to a remote endpoint, set up through Builder, over which commands and
 * responses pass in both directions. SendCommandReceiveResponse stamps each command with a source
 * id from a shared counter and writes it under streamWriteLock. It then waits on responseEvent and
 * searches responseList for a response with the same id. ReceiveMessageAsync reads one message per
 * call, so a caller must invoke it repeatedly. Each response it reads goes into responseList and
 * signals the event. Each command goes to receivedCommandHandler on a thread-pool task, and the
 * handler's reply is written under the same lock.
 */
using TORRELIO.Abcc.Host.events;
using TORRELIO.Abcc.Host.message;
using TORRELIO.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TORRELIO.Abcc.Host.abcc
{
    internal class MessageHandler : IDisposable
    {
        #region Subtypes

        /// <summary>
        /// Collects connection settings. Only the timeout setter validates at once; the private
        /// constructor that Build calls checks the rest.
        /// </summary>
        public class Builder
        {
            private IPAddress remote;
            private int remotePort;
            private int timeToWaitForResponseInMS;
            private Func<Message, Message> receivedCommandHandler;

            public IPAddress GetRemoteAddress()
            {
                return remote;
            }

            public Builder SetRemoteAddress(IPAddress remote)
            {
                this.remote = remote;
                return this;
            }

            public int GetRemotePort()
            {
                return remotePort;
            }

            public Builder SetRemotePort(int port)
            {
                remotePort = port;
                return this;
            }

            public int GetResponseTimeout()
            {
                return timeToWaitForResponseInMS;
            }

            public Builder SetResponseTimeout(int timeoutMS)
            {
                // A value of -1 means wait without limit. For example, -5 is rejected, while -1
                // and 0 are accepted.
                if (timeoutMS < 0 && timeoutMS != -1)
                {
                    throw new ArgumentOutOfRangeException(nameof(timeoutMS), "Invalid value for the timeout.");
                }

                timeToWaitForResponseInMS = timeoutMS;
                return this;
            }

            public Func<Message, Message> GetReceivedCommandHandler()
            {
                return receivedCommandHandler;
            }

            public Builder SetReceivedCommandHandler(Func<Message, Message> receivedCommandHandler)
            {
                this.receivedCommandHandler = receivedCommandHandler;
                return this;
            }

            public MessageHandler Build()
            {
                return new MessageHandler(this);
            }
        }

        #endregion Subtypes

        #region Data members

        private readonly Func<Message, Message> receivedCommandHandler;

        /// <summary>
        /// Interlocked.Add runs before use, so the first command gets id 1. The id is cast to byte,
        /// so after 255 the ids wrap to 0 and repeat every 256 commands.
        /// </summary>
        private int nextSourceId = 0;

        private readonly TcpClient tcpClient;
        private readonly NetworkStream abccMessageStream;
        private readonly int timeToWaitForResponseInMS;

        /// <summary>
        /// ReceiveMessageAsync sets this each time it queues a response, and every waiting sender
        /// wakes on it.
        /// </summary>
        private readonly ManualResetEvent responseEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds responses that no sender has claimed yet. Access is guarded by locking the list
        /// itself.
        /// </summary>
        private readonly List<Message> responseList = new List<Message>();
        /// <summary>
        /// Senders and command-reply tasks write to the same stream, and this lock keeps their
        /// message bytes from interleaving.
        /// </summary>
        private readonly object streamWriteLock = new object();

        private bool isDisposed;

        #endregion Data members

        #region Events

        public event EventHandler<MessageEventArgs> CommandAboutToBeSent;
        public event EventHandler<MessageEventArgs> ResponseReceived;

        /// <summary>
        /// ReceiveMessageAsync raises this before queuing the response and signalling waiters.
        /// </summary>
        public virtual void OnResponseReceived(MessageEventArgs e)
        {
            EventHandler<MessageEventArgs> handler = ResponseReceived;
            handler?.Invoke(this, e);
        }

        #endregion Events

        #region Constructors

        private MessageHandler(Builder messageHandlerBuilder)
        {
            if (messageHandlerBuilder == null)
            {
                throw new ArgumentNullException(nameof(messageHandlerBuilder));
            }

            if (messageHandlerBuilder.GetReceivedCommandHandler() == null)
            {
                throw new ArgumentException("No received command handler specified.");
            }

            // Only ports 0 through 65535 are accepted.
            if (messageHandlerBuilder.GetRemotePort() < 0 || messageHandlerBuilder.GetRemotePort() > 0xFFFF)
            {
                throw new ArgumentException("The message channel remote port has an invalid value.");
            }

            if (messageHandlerBuilder.GetResponseTimeout() < 0 && messageHandlerBuilder.GetResponseTimeout() != -1)
            {
                throw new ArgumentException("Invalid value for the timeout.");
            }

            try
            {
                receivedCommandHandler = messageHandlerBuilder.GetReceivedCommandHandler();
                timeToWaitForResponseInMS = messageHandlerBuilder.GetResponseTimeout();

                tcpClient = new TcpClient();

                try
                {
                    // The response timeout also bounds the connect attempt; with -1, Wait blocks
                    // until the connect finishes.
                    if (!tcpClient.ConnectAsync(messageHandlerBuilder.GetRemoteAddress(), messageHandlerBuilder.GetRemotePort()).Wait(timeToWaitForResponseInMS))
                    {
                        throw new TimeoutException($"Failed to connect to {messageHandlerBuilder.GetRemoteAddress()}:{messageHandlerBuilder.GetRemotePort()} in {timeToWaitForResponseInMS} milliseconds");
                    }
                }
                catch (AggregateException e)
                {
                    // Wait wraps connect failures in an AggregateException, so the inner exception
                    // is rethrown for callers to see.
                    throw e.InnerException;
                }

                abccMessageStream = tcpClient.GetStream();
            }
            catch (Exception)
            {
                // Closes the socket that was partly set up before the exception propagates;
                // Dispose accepts a stream that is still null.
                Dispose();
                throw;
            }
        }

        #endregion Constructors

        #region Destructor and Dispose

        ~MessageHandler()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the stream, the socket and the event; the finalizer
        /// path just marks the object disposed.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                abccMessageStream?.Dispose();
                tcpClient?.Close();

                responseEvent?.Dispose();
            }

            isDisposed = true;
        }

        #endregion Destructor and Dispose

        #region Methods

        public Message SendCommandReceiveResponse(Message command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            /* Assign source id */
            command = command.NewCommand((byte)Interlocked.Add(ref nextSourceId, 1));

            // Observers see the command after its source id has been assigned and before it is
            // rendered.
            CommandAboutToBeSent?.Invoke(this, new MessageEventArgs(command));

            byte[] commandBytes = command.Render();

            DateTime resendTime;

            lock (streamWriteLock)
            {
                /* Write the command to the stream */
                abccMessageStream.Write(commandBytes, 0, commandBytes.Length);
            }

            /* Wait for the response */
            resendTime = DateTime.Now.AddMilliseconds(timeToWaitForResponseInMS);

            /* Wait until the absolute time resendTime */
            while (DateTime.Now < resendTime || timeToWaitForResponseInMS == -1)
            {
                // The remaining wait is recomputed on each pass. For example, with a 1000 ms
                // timeout and 400 ms elapsed, it waits 600 ms. The value is clamped at 0, and -1
                // waits without limit.
                int timeout = (timeToWaitForResponseInMS == -1) ? -1 : Math.Max(0, (int)(resendTime - DateTime.Now).TotalMilliseconds);

                if (responseEvent.WaitOne(timeout))
                {
                    lock (responseList)
                    {
                        // Matching on source id lets concurrent senders each take their own
                        // response. Responses meant for other waiters stay in the list.
                        Message response = responseList.Find(cand => (cand.SourceId == command.SourceId));

                        if (response != null)
                        {
                            responseList.Remove(response);
                            return response;
                        }
                    }
                }
            }

            // Reached only when a finite timeout runs out without a matching response.
            throw new TimeoutException("There was no response to the ABCC command in {0} milliseconds.".Format(timeToWaitForResponseInMS));
        }

        /// <summary>
        /// Reads and dispatches exactly one message per call.
        /// </summary>
        public async Task ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            // On cancellation the stream is closed, which ends any read still pending.
            using (cancellationToken.Register(() => abccMessageStream.Close()))
            {
                byte[] headerBuffer = new byte[Message.MessageHeaderLength];

                // With throwOnEndOfStream false, a closed peer yields 0 bytes, and the method then
                // returns without a message.
                int result = await abccMessageStream.ReadAtLeastAsync(headerBuffer, headerBuffer.Length, false, cancellationToken);

                if (result == 0)
                {
                    return;
                }

                // The header states the data field length. A length of zero skips the second read.
                byte[] dataFieldBuffer = new byte[Message.GetDataFieldSizeFromHeader(headerBuffer)];
                if (dataFieldBuffer.Length > 0)
                {
                    await abccMessageStream.ReadAtLeastAsync(dataFieldBuffer, dataFieldBuffer.Length, false, cancellationToken);
                }

                // Header and data field are joined so Parse sees the whole frame.
                var messageBytes = headerBuffer.Concat(dataFieldBuffer).ToArray();
                var message = Message.Parse(messageBytes);

                if (message.Command)
                {
                    /* The command needs to be handled in a separate thread to free up this thread.
                     * Otherwise a deadlock will occur if a command needs to be sent before the
                     * response is returned. */
                    Task.Run(() =>
                    {
                        // The handler's reply is rendered and written under the same lock that
                        // senders use.
                        Message response = receivedCommandHandler(message);
                        var dummy = response.Error;
                        byte[] responseBytes = response.Render();

                        lock (streamWriteLock)
                        {
                            abccMessageStream.Write(responseBytes, 0, responseBytes.Length);
                        }
                    }).IgnoreExceptionsOfTypes(typeof(TaskCanceledException), typeof(ObjectDisposedException));
                }
                else
                {
                    // The event is raised before the response is queued and waiters are signalled.
                    OnResponseReceived(new MessageEventArgs(message));

                    lock (responseList)
                    {
                        responseList.Add(message);
                    }

                    /* Signal that a response is available */
                    responseEvent.Set();
                }
            }
        }

        #endregion Methods
    }
}
