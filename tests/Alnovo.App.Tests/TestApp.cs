using System;
using System.IO;
using System.Linq;
using Device;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnovo.App.Tests
{
    /// <summary>The portal stand-in on a free loopback port, and phones started against it.</summary>
    public static class TestApp
    {
        public static readonly string AuditLog = Path.Combine(Path.GetTempPath(), "alnovo-tests-" + Guid.NewGuid().ToString("N"), "audit.log");
        /// <summary>
        /// Created on the first read of Host or Portal. Port 0 lets the server pick a free loopback
        /// port, which Urls reports once StartAsync has finished. The audit log's folder is made
        /// first, so the portal can write to it.
        /// </summary>
        static readonly Lazy<WebApplication> app = new Lazy<WebApplication>(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AuditLog));
            var app = global::Portal.PortalServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--audit", AuditLog });
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        });
        static string host => app.Value.Urls.First() + "/";

        public static global::Portal.PortalServer Portal => app.Value.Services.GetRequiredService<global::Portal.PortalServer>();

        public static string Host
        {
            get
            {
                // Sets the address on the test process's environment each time it is read, so a
                // phone booted afterwards in this process sees the current portal.
                Environment.SetEnvironmentVariable("ALNOVO_HOST", host);
                return host;
            }
        }

        public static string NewDataDir() => Path.Combine(Path.GetTempPath(), "alnovo-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Starts the app as the phone does and waits for its first screen.</summary>
        public static Phone Start(string app = "prinevo", string data = null, bool fingerprint = false, bool face = false)
        {
            _ = Host;
            var phone = new Phone();
            // With no data folder given, each phone gets a fresh empty one, so it starts
            // unregistered.
            phone.Boot(app, data ?? NewDataDir(), fingerprint, face);
            phone.WaitForApp();
            return phone;
        }

        /// <summary>Starts registering with alice's username and password; the screen after them.</summary>
        public static string LogInAsAlice(Phone phone)
        {
            phone.Run("tap Register this device");
            phone.Run("type usernameEntry alice");
            phone.Run("type passwordEntry alice-pass-1");
            return phone.Run("tap Log in");
        }

        /// <summary>Registers alice (no second factor) with a PIN; the phone ends in the web host.</summary>
        public static string RegisterAlice(Phone phone, string pin = "123456")
        {
            LogInAsAlice(phone);
            phone.Run("type newPinEntry " + pin);
            phone.Run("type confirmPinEntry " + pin);
            return phone.Run("tap Register");
        }

        public static string EnterPin(Phone phone, string pin)
        {
            string screen = null;
            // Taps one circle button per character and returns the screen after the last tap. An
            // empty pin taps nothing and gives null.
            foreach (var digit in pin) screen = phone.Run("tap circleButton_" + digit);
            return screen;
        }
    }
}
