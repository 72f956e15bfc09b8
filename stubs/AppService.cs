// Stands in for the Windows Runtime on this machine: Windows.ApplicationModel.AppService.
// A connection carries ValueSet messages both ways between two processes over loopback TCP, on
// the port that the environment variable RENVORIX_APPSERVICE_PORT gives (50505 when unset).
// Each frame is a kind byte (request or response), a request id and the ValueSet.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// Windows defines more statuses, such as AppNotInstalled and NotAuthorized; this stub gives
    /// only these three.
    /// </summary>
    public enum AppServiceConnectionStatus
    {
        Success,
        AppUnavailable,
        AppServiceUnavailable
    }

    /// <summary>
    /// Windows also has further statuses such as ResourceLimitsExceeded; here a response is only
    /// Success or Failure.
    /// </summary>
    public enum AppServiceResponseStatus
    {
        Success,
        Failure
    }

    /// <summary>
    /// Carries messages over a loopback TCP socket rather than the platform's broker, and its
    /// methods return Task where Windows returns IAsyncOperation.
    /// </summary>
    public sealed class AppServiceConnection : IDisposable
    {
        internal const byte FrameRequest = 0, FrameResponse = 1;

        readonly object writeLock = new object();
        readonly ConcurrentDictionary<int, TaskCompletionSource<AppServiceResponse>> pending =
            new ConcurrentDictionary<int, TaskCompletionSource<AppServiceResponse>>();
        TcpClient client;
        BinaryWriter writer;
        int nextId;
        int closed;

        public string AppServiceName { get; set; }
        /// <summary>
        /// Never read in this stub, so an open succeeds whatever package name is set; on Windows
        /// OpenAsync uses it to find the app.
        /// </summary>
        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        internal static int Port
        {
            get
            {
                string port = Environment.GetEnvironmentVariable("RENVORIX_APPSERVICE_PORT");
                return string.IsNullOrEmpty(port) ? 50505 : int.Parse(port);
            }
        }

        /// <summary>
        /// Connects to the app's end and names the service; a failure status comes back when
        /// nothing listens or the app offers no service of that name.
        /// </summary>
        public async Task<AppServiceConnectionStatus> OpenAsync()
        {
            TcpClient tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(IPAddress.Loopback, Port).ConfigureAwait(false);
                NetworkStream stream = tcp.GetStream();
                BinaryWriter hello = new BinaryWriter(stream);
                hello.Write(AppServiceName ?? "");
                hello.Flush();
                if (stream.ReadByte() != 1)
                {
                    tcp.Close();
                    return AppServiceConnectionStatus.AppServiceUnavailable;
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                tcp.Close();
                return AppServiceConnectionStatus.AppUnavailable;
            }
            Start(tcp);
            return AppServiceConnectionStatus.Success;
        }

        internal void Start(TcpClient tcp)
        {
            client = tcp;
            writer = new BinaryWriter(tcp.GetStream());
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        /// <summary>Sends a request and gives back the other end's response, or Failure once the other end is gone.</summary>
        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            int id = Interlocked.Increment(ref nextId);
            TaskCompletionSource<AppServiceResponse> answer =
                new TaskCompletionSource<AppServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = answer;
            if (Volatile.Read(ref closed) != 0 || !Write(FrameRequest, id, message))
            {
                pending.TryRemove(id, out answer);
                return Task.FromResult(new AppServiceResponse(AppServiceResponseStatus.Failure, new ValueSet()));
            }
            return answer.Task;
        }

        internal bool Write(byte kind, int id, ValueSet message)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter frameWriter = new BinaryWriter(frame);
            frameWriter.Write(kind);
            frameWriter.Write(id);
            message.Write(frameWriter);
            try
            {
                lock (writeLock)
                {
                    writer.Write(frame.ToArray());
                    writer.Flush();
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                return false;
            }
        }

        void ReadLoop()
        {
            BinaryReader reader = new BinaryReader(client.GetStream());
            try
            {
                while (true)
                {
                    byte kind = reader.ReadByte();
                    int id = reader.ReadInt32();
                    ValueSet message = ValueSet.Read(reader);
                    if (kind == FrameResponse)
                    {
                        TaskCompletionSource<AppServiceResponse> answer;
                        if (pending.TryRemove(id, out answer))
                            answer.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Success, message));
                    }
                    else
                    {
                        AppServiceRequestReceivedEventArgs args =
                            new AppServiceRequestReceivedEventArgs(new AppServiceRequest(this, id, message));
                        ThreadPool.QueueUserWorkItem(_ => Dispatch(args));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidDataException)
            {
            }

            bool closedByOtherEnd = Interlocked.Exchange(ref closed, 1) == 0;
            foreach (int id in pending.Keys)
            {
                TaskCompletionSource<AppServiceResponse> answer;
                if (pending.TryRemove(id, out answer))
                    answer.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Failure, new ValueSet()));
            }
            client.Close();
            if (closedByOtherEnd && ServiceClosed != null)
                ServiceClosed(this, new AppServiceClosedEventArgs());
        }

        void Dispatch(AppServiceRequestReceivedEventArgs args)
        {
            if (RequestReceived != null)
                RequestReceived(this, args);
            // As on Windows, a handler that returns without a deferral has answered: an empty
            // response goes back unless it sent one.
            if (!args.Deferred)
                args.Request.SendResponseAsync(new ValueSet());
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref closed, 1);
            if (client != null)
                client.Close();
        }
    }

    /// <summary>
    /// Stands in for the platform handing the helper's connection to the app's
    /// OnBackgroundActivated (AppServiceTriggerDetails.AppServiceConnection on Windows): it listens
    /// on the same port and accepts an open of the named service as an AppServiceConnection.
    /// </summary>
    public sealed class AppServiceHost : IDisposable
    {
        readonly TcpListener listener;
        readonly string appServiceName;

        public AppServiceHost(string appServiceName)
        {
            this.appServiceName = appServiceName;
            listener = new TcpListener(IPAddress.Loopback, AppServiceConnection.Port);
            listener.Start();
        }

        public async Task<AppServiceConnection> AcceptAsync()
        {
            while (true)
            {
                TcpClient tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                NetworkStream stream = tcp.GetStream();
                bool known = new BinaryReader(stream).ReadString() == appServiceName;
                stream.WriteByte(known ? (byte)1 : (byte)0);
                if (known)
                {
                    AppServiceConnection connection = new AppServiceConnection { AppServiceName = appServiceName };
                    connection.Start(tcp);
                    return connection;
                }
                tcp.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }

        internal bool Deferred { get; private set; }

        public AppServiceDeferral GetDeferral()
        {
            Deferred = true;
            return new AppServiceDeferral(Request);
        }
    }

    public sealed class AppServiceDeferral
    {
        readonly AppServiceRequest request;

        internal AppServiceDeferral(AppServiceRequest request)
        {
            this.request = request;
        }

        /// <summary>The handler is done: a request it left unanswered gets an empty response.</summary>
        public void Complete()
        {
            request.SendResponseAsync(new ValueSet());
        }
    }

    public sealed class AppServiceRequest
    {
        readonly AppServiceConnection connection;
        readonly int id;
        int answered;

        internal AppServiceRequest(AppServiceConnection connection, int id, ValueSet message)
        {
            this.connection = connection;
            this.id = id;
            Message = message;
        }

        public ValueSet Message { get; }

        /// <summary>Only the first response to a request is sent; a later one gets Failure.</summary>
        public Task<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            bool sent = Interlocked.Exchange(ref answered, 1) == 0 && connection.Write(AppServiceConnection.FrameResponse, id, message);
            return Task.FromResult(sent ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure);
        }
    }

    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status, ValueSet message)
        {
            Status = status;
            Message = message;
        }

        public AppServiceResponseStatus Status { get; }
        public ValueSet Message { get; }
    }

    /// <summary>
    /// On Windows these args carry a Status saying why the connection closed; in this stub they
    /// carry nothing.
    /// </summary>
    public sealed class AppServiceClosedEventArgs
    {
    }
}
