/*
 * Runs the helper as a child process and checks its handshake replies. Each test builds a Helper,
 * which picks a free loopback port, publishes it through RENVORIX_APPSERVICE_PORT, listens and
 * starts the helper, then waits for it to open RenvoRixExtensionService. A request is one entry
 * named for it, holding a ValueSet with a signature and a key, and every reply must come back with
 * Success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Xunit;

namespace SybeMex.Tests
{
    /// <summary>
    /// Starts the real helper, SybeMex.exe, under mono and plays the UWP app's end of the
    /// RenvoRixExtensionService connection.
    /// </summary>
    public sealed class HelperTests
    {
        /// <summary>
        /// The signature that the helper accepts in HandShakeInit, as the first test shows; a fresh
        /// Guid stands for any other.
        /// </summary>
        static readonly Guid Signature = new Guid("a7300204-6e1a-411d-826a-3bfab3dab3d7");

        sealed class Helper : IDisposable
        {
            readonly AppServiceHost host;
            readonly Process process;
            public readonly AppServiceConnection Connection;

            public Helper()
            {
                // Port 0 makes the OS pick a free port, which is released at once so the host can
                // bind it; the helper process inherits the variable.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
                probe.Stop();
                Environment.SetEnvironmentVariable("RENVORIX_APPSERVICE_PORT", port);

                // The listener is up before the helper starts, so the helper's first open finds
                // something listening.
                host = new AppServiceHost("RenvoRixExtensionService");
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SybeMex.exe");
                process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
                Task<AppServiceConnection> accept = host.AcceptAsync();
                Assert.True(accept.Wait(TimeSpan.FromSeconds(60)), "the helper did not open the app service");
                Connection = accept.Result;
            }

            public async Task<ValueSet> Send(ValueSet message)
            {
                AppServiceResponse response = await Connection.SendMessageAsync(message);
                // A Failure status means the helper closed the connection or the write failed, so
                // the test stops here.
                Assert.Equal(AppServiceResponseStatus.Success, response.Status);
                return response.Message;
            }

            public Task<ValueSet> Send(string entry, Guid signature, uint key)
            {
                ValueSet inner = new ValueSet();
                inner.Add("signature", signature);
                inner.Add("Key", key);
                ValueSet message = new ValueSet();
                message.Add(entry, inner);
                return Send(message);
            }

            public void Dispose()
            {
                Connection.Dispose();
                host.Dispose();
                if (!process.HasExited)
                    process.Kill();
                process.Dispose();
            }
        }

        [Fact]
        public async Task HandShakeInit_GivesHelperKey_AndOnlyTheMutualKeyPassesHandShake()
        {
            using (Helper helper = new Helper())
            {
                // The mutual key is the helper's key XOR this one; if the helper gave 0x00000001,
                // 0x5A5A1235 must pass and 0x5A5A1236 must be refused.
                const uint uiKey = 0x5A5A1234;
                ValueSet reply = await helper.Send("HandShakeInit", Signature, uiKey);
                Assert.True((bool)reply["response"]);
                ValueSet init = (ValueSet)reply["HandShakeInit"];
                Assert.Equal(Signature, (Guid)init["signature"]);
                uint helperKey = (uint)init["Key"];
                Assert.NotEqual(0u, helperKey);

                Assert.True((bool)(await helper.Send("HandShake", Signature, helperKey ^ uiKey))["response"]);
                Assert.False((bool)(await helper.Send("HandShake", Signature, (helperKey ^ uiKey) + 1))["response"]);
            }
        }

        [Fact]
        public async Task HandShakeInit_WithOtherSignature_GivesNoKey_AndAnUnknownMessageIsRefused()
        {
            using (Helper helper = new Helper())
            {
                // A foreign signature still gets a true response, but no HandShakeInit entry, so
                // no helper key is given.
                ValueSet reply = await helper.Send("HandShakeInit", Guid.NewGuid(), 7);
                Assert.True((bool)reply["response"]);
                Assert.False(reply.ContainsKey("HandShakeInit"));

                // An entry that names no known request gets a false response.
                ValueSet other = new ValueSet();
                other.Add("exit", "");
                Assert.False((bool)(await helper.Send(other))["response"]);
            }
        }
    }
}
