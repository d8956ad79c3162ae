using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

// The pipe names are fixed, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.AmcGateway.Tests
{
    /// <summary>
    /// The real host (Program.CreateHostBuilder) with its logs in a folder of its own; settings
    /// are given as environment variables, which the host reads last.
    /// </summary>
    internal sealed class GatewayHost : IAsyncDisposable
    {
        private readonly IHost _host;
        private readonly string[] _variables;

        private GatewayHost(IHost host, string logDir, string[] variables)
        {
            _host = host;
            LogDir = logDir;
            _variables = variables;
        }

        public string LogDir { get; }

        public string AmcLogDir => Path.Combine(LogDir, "amc");

        public static async Task<GatewayHost> StartAsync(params (string Name, string Value)[] settings)
        {
            var logDir = Directory.CreateTempSubdirectory("amcgateway-").FullName;
            var variables = new List<(string, string)>(settings)
            {
                ("AmcGatewayOptions__LoggingDir", logDir),
                ("AmcLoggingOptions__LoggingDir", Path.Combine(logDir, "amc")),
            };
            variables.ForEach(v => Environment.SetEnvironmentVariable(v.Item1, v.Item2));

            var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
            await host.StartAsync();
            return new GatewayHost(host, logDir, variables.Select(v => v.Item1).ToArray());
        }

        public static Task<PipeClient> ConnectAsync(string pipeName) => PipeClient.ConnectAsync(pipeName);

        /// <summary>
        /// Connects once the server waits for a client: off Windows a client that connects while
        /// the server makes its pipe anew is reset, whatever it wrote.
        /// </summary>
        public async Task<PipeClient> ConnectWhenWaitingAsync(string pipeName)
        {
            for (var i = 0; i < 100; i++)
            {
                var log = MainLog();
                if (Regex.Matches(log, $"Waiting for client to connect to the pipe '{pipeName}'").Count > Regex.Matches(log, $"A client has connect to the pipe '{pipeName}'").Count)
                    break;
                await Task.Delay(20);
            }
            return await PipeClient.ConnectAsync(pipeName);
        }

        /// <summary>
        /// Sends one request on a new AmcControl connection and returns the answer.
        /// </summary>
        public static async Task<JObject> RequestAsync(string method, object? parameters = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await using var control = await ConnectAsync("AmcControl");
                    return await control.RequestAsync(method, parameters);
                }
                catch (IOException) when (attempt < 5)
                {
                    // Off Windows a client that connects while the server makes its pipe anew is
                    // reset before it is served.
                    await Task.Delay(100);
                }
            }
        }

        public string MainLog() => ReadLogs(LogDir);

        public string AmcLog() => Directory.Exists(AmcLogDir) ? ReadLogs(AmcLogDir) : "";

        public async ValueTask DisposeAsync()
        {
            await _host.StopAsync();
            _host.Dispose();
            // The controllers close their pipes after the host has stopped; off Windows a pipe is
            // a socket file that the next host can only make once it is gone.
            for (var i = 0; i < 250 && new[] { "AmcControl", "TeleExchange" }.Any(n => File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + n))); i++)
                await Task.Delay(20);
            foreach (var name in _variables)
                Environment.SetEnvironmentVariable(name, null);
            Directory.Delete(LogDir, true);
        }

        private static string ReadLogs(string dir)
        {
            var text = new StringBuilder();
            foreach (var file in Directory.GetFiles(dir, "*.log"))
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                text.Append(new StreamReader(stream).ReadToEnd());
            }
            return text.ToString();
        }
    }

    internal sealed class PipeClient : IAsyncDisposable
    {
        private readonly NamedPipeClientStream _pipe;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private int _requestId;

        private PipeClient(NamedPipeClientStream pipe)
        {
            _pipe = pipe;
            _reader = new StreamReader(pipe, Encoding.ASCII);
            _writer = new StreamWriter(pipe, Encoding.ASCII) { AutoFlush = true };
        }

        public static async Task<PipeClient> ConnectAsync(string pipeName)
        {
            // The server makes its pipe anew for each client, so the first tries may find none.
            for (var attempt = 0; ; attempt++)
            {
                var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(1000);
                    return new PipeClient(pipe);
                }
                catch (Exception) when (attempt < 20)
                {
                    await pipe.DisposeAsync();
                    await Task.Delay(100);
                }
            }
        }

        public Task WriteLineAsync(string line) => _writer.WriteLineAsync(line);

        /// <summary>
        /// The next line, or null when none comes within the time.
        /// </summary>
        public async Task<string?> ReadLineAsync(double seconds = 10)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            try
            {
                return await _reader.ReadLineAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        public async Task<JObject> RequestAsync(string method, object? parameters = null)
        {
            var id = (++_requestId).ToString();
            await WriteLineAsync(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters == null ? null : JToken.FromObject(parameters) }.ToString(Newtonsoft.Json.Formatting.None));
            var answer = JObject.Parse(await ReadLineAsync(30) ?? throw new TimeoutException("No answer to " + method));
            Assert.Equal(id, (string?)answer["id"]);
            return answer;
        }

        public async ValueTask DisposeAsync()
        {
            await _pipe.DisposeAsync();
        }
    }
}
