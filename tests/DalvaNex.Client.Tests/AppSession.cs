using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvaNex.Host;
using DalvaNex.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// The server and the app on the Host's screen, in process, as a user at the text screen has them.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        private readonly WebApplication _server;
        public readonly Screen Screen = new Screen();
        public string Url { get; }
        public string Last { get; private set; }

        /// <summary>The server's data.</summary>
        public Store Store => _server.Services.GetRequiredService<Store>();

        public AppSession()
        {
            _server = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            _server.StartAsync().Wait();
            Url = _server.Urls.First();
            // On the phone each start is a new process: the app's statics start afresh.
            App.IsEditing = App.IsSyncing = App.IsMessageSyncing = false;
            App.ExternalUri = null;
            DalvaNex.Client.PageModels.JobListPageModel.Subscribed = false;
            var folder = Path.Combine(Path.GetTempPath(), "dnx-" + Guid.NewGuid().ToString("N"));
            Last = Screen.Start(folder, new Dictionary<string, string>
            {
                ["ProvisioningServiceUrl"] = Url,
                ["W3WServiceUrl"] = Url,
            });
        }

        /// <summary>Runs the commands one by one; returns the last screen.</summary>
        public string Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                Last = Screen.Run(command);
            }
            return Last;
        }

        /// <summary>Signs in from the Login page; returns the screen after it (the urgent alert).</summary>
        public string SignIn(string user = "alex@example.com", string password = "alex-pass-1")
        {
            return Do("type Username " + user, "tap Next", "type Password " + password, "tap Login");
        }

        /// <summary>Signs in, reads the urgent alert and closes the popup: the job list.</summary>
        public string SignInToJobList() => Do(SignIn().Contains("Storm warning") ? new[] { "tap Storm", "tap Close", "tap Close" } : new string[0]);

        public void Dispose()
        {
            Screen.Stop();
            _server.StopAsync().Wait();
        }
    }
}
