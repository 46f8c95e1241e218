/*
 * Shared setup for all test classes. The module initializer points the application-data folder at
 * a fresh temp directory before any test runs, and the Lazy server starts ModelServiceStandIn once
 * on a free loopback port. NewPart opens a part document in a new Inventor.Application, and Call
 * dispatches a tool by name with JSON arguments the way the chat does.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using InventorKI.AddIn.Core;
using InventorKI.StandIns;
using Xunit;

// The stores are static and share one folder, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InventorKI.Tests
{
    /// <summary>Shared setup: a private %APPDATA%, the outside-server stand-in, Inventor stand-in documents.</summary>
    internal static class TestEnvironment
    {
        private static readonly Lazy<string> Server = new Lazy<string>(() =>
        {
            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped right away so the server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ModelServiceStandIn.Start(port);
            return ModelServiceStandIn.BaseAddress(port);
        });

        /// <summary>Tests never touch the real profile: SpecialFolder.ApplicationData reads XDG_CONFIG_HOME.</summary>
        [ModuleInitializer]
        internal static void UseTempAppData()
        {
            // A new Guid folder per run keeps files from earlier runs out of the stores.
            var dir = Path.Combine(Path.GetTempPath(), "inventorki-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Base address of the stand-in server, started on first use.</summary>
        public static string ServerUrl => Server.Value;

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "inventorki-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static (Inventor.Application App, InventorTools Tools) NewPart(Settings settings = null, string template = "Standard.ipt")
        {
            var app = new Inventor.Application();
            app.Documents.Add(Inventor.DocumentTypeEnum.kPartDocumentObject, template, true);
            return (app, new InventorTools(app, settings ?? new Settings()));
        }

        public static async Task<string> Call(InventorTools tools, string name, string json = "{}")
        {
            using var doc = JsonDocument.Parse(json);
            // Clone detaches the element from doc, which is disposed when this method returns.
            var result = await ToolRegistry.Dispatch(tools, name, doc.RootElement.Clone());
            // String results pass through unchanged, which is why tests compare plain text such as
            // Part or true; anything else comes back serialized as JSON.
            return result as string ?? JsonSerializer.Serialize(result);
        }
    }
}
