using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the Graph stand-in on a free loopback port with a copy of its sample tenant, and
    /// points the code at it through M365_ENDPOINT before any Graph address is read.
    /// </summary>
    public sealed class GraphStandInFixture : IDisposable
    {
        public const string TenantId = "3c9a7e10-2b4d-4f6a-8e1c-5d7f9a0b1c2d";
        public const string ClientId = "8a1b2c3d-4e5f-4a6b-9c7d-0e1f2a3b4c5d";
        public const string ClientSecret = "stand-in-secret";
        public const string Anna = "6e2b1a8c-4d3f-4a51-9c0e-1f2a3b4c5d01";
        public const string Ben = "7f3c2b9d-5e40-4b62-8d1f-2a3b4c5d6e02";
        public const string Marketing = "contoso.sharepoint.com,65998dfc-fd82-dd60-3b54-9230ab6681ce,aeafcbef-9a10-908f-d787-253db1747aef";

        private readonly Process _server;

        /// <summary>The tenant's data folder; tests may add files to it.</summary>
        public string DataFolder { get; }

        public GraphStandInFixture()
        {
            // tests/bin/<Configuration>/<framework>/ → the stand-in's output of the same build.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string root = bin.Parent.Parent.Parent.Parent.FullName;
            string server = Path.Combine(root, "stubs", "GraphStandIn", "bin", bin.Parent.Name, bin.Name, "GraphStandIn.dll");

            DataFolder = Path.Combine(Path.GetTempPath(), "tenant_" + Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(root, "stubs", "GraphStandIn", "sample"), DataFolder);

            _server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { server, DataFolder, "--urls", "http://127.0.0.1:0" }, RedirectStandardOutput = true });
            string first = _server.StandardOutput.ReadLine() ?? "";
            if (!first.StartsWith("GraphStandIn listening on "))
                throw new InvalidOperationException("The Graph stand-in did not start: " + first);
            Environment.SetEnvironmentVariable("M365_ENDPOINT", first.Substring(first.LastIndexOf(' ') + 1));
            _server.StandardOutput.ReadToEndAsync();
        }

        public static CommonAPI.Credential Credential() =>
            new CommonAPI.Credential { TenantId = TenantId, ClientId = ClientId, ClientSecret = ClientSecret, Domain = "contoso.onmicrosoft.com" };

        /// <summary>A new empty destination folder.</summary>
        public static string NewDestination() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backup_" + Guid.NewGuid().ToString("N"))).FullName;

        private static void CopyFolder(string from, string to)
        {
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }

        public void Dispose()
        {
            _server.Kill(true);
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// Tests that talk to the stand-in share one server and run one after another.
    /// </summary>
    [CollectionDefinition("Graph")]
    public class GraphCollection : ICollectionFixture<GraphStandInFixture>
    {
    }
}
