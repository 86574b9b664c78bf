/*
 * Checks the Connection model of the remote connection manager: that a list of connections
 * survives a JSON round trip, how BuildExeArgs formats its command line, and that a shutdown
 * followed at once by a restart leaves the new helper running. The last test runs the real helper
 * executable from the test folder and tracks its processes in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ApplicationRemoteConnectionManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.RemoteConnectionManager
{
	public class ConnectionTests
	{
		[Fact]
		public void ConnectionsRoundTripThroughTheAppsArrayAndTalkbackIsNeverNull()
		{
			var own = new Connection { Uuid = "u-1", Name = "Remote Connection 1", Enabled = true, IsTurn = true, TurnPort = 5349,
				TurnUrl = "enc-url", TurnAuthentication = false, Talkback = "PC (Mic)", TalkbackEnabled = true, Args = "QUJD" };
			var incoming = new Connection { Uuid = "u-2", Name = "Incoming Connection", IsIncoming = true, Token = "tok" };

			// As UpdateConfigJson writes ndi.networks.apps and LoadConfigJson reads it back.
			var apps = JArray.FromObject(new List<Connection> { own, incoming });
			// Stands for a stored entry with no talkback; the read-back below turns it into
			// "None".
			apps[1]["Talkback"] = null;
			var read = apps.Children().Select(app => JsonConvert.DeserializeObject<Connection>(app.ToString())).ToList();

			// Comparing the serialized text checks every serialized member of the first connection
			// at once.
			Assert.Equal(JsonConvert.SerializeObject(own), JsonConvert.SerializeObject(read[0]));
			Assert.True(read[1].IsIncoming);
			Assert.Equal("tok", read[1].Token);
			Assert.Equal("None", read[1].Talkback);
		}

		[Fact]
		public void ExeArgsNameTheConnectionAsShutdownDoesAndCarryTalkback()
		{
			// The stored Args are these args under DPAPI, which runs only on Windows; the plain form is checked here.
			var own = new Connection { Uuid = "u-1", Name = "Cam \"A\"" };
			var incoming = new Connection { Uuid = "u-2", Name = "Guest", IsIncoming = true, Token = "tok" };

			string ownArgs = own.BuildExeArgs("PC (Mic)", 1);
			string incomingArgs = incoming.BuildExeArgs("None", 0);

			// The same identity that MainWindow.ShutdownConnection sends with /shutdown.
			Assert.StartsWith("/alias=\"Cam \\\"A\\\"\" /serial=\"u-1\"", ownArgs);
			Assert.EndsWith("/talkback=\"PC (Mic)\" /talkbackenabled=1", ownArgs);
			// Only the incoming connection adds /token after the serial; the second argument of
			// BuildExeArgs becomes /talkbackenabled, 1 or 0.
			Assert.StartsWith("/alias=\"Guest\" /serial=\"u-2\" /token=\"tok\"", incomingArgs);
			Assert.EndsWith("/talkback=\"None\" /talkbackenabled=0", incomingArgs);
		}

		[Fact]
		public void ARevokeLeavesTheConnectionItRestartsAtOnceRunning()
		{
			// The helper MainWindow runs (WEBRTC_EXE_PATH, beside the program), with the args ShutdownConnection and
			// OpenConnection give it, in RevokeMyConnections' order: shutdown, then restart at once.
			var con = new Connection { Uuid = Guid.NewGuid().ToString(), Name = "Revoked" };
			Process Run(string args) => Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Application.NDI.Remote.x64.exe"), args) { CreateNoWindow = true });
			var shutdownArgs = $"/shutdown /alias=\"{con.Name}\" /serial=\"{con.Uuid}\"";
			var running = Run(con.BuildExeArgs("None", 0));
			try
			{
				// Not exiting within 300 ms is taken as the helper having started and staying up.
				Assert.False(running.WaitForExit(300));
				for (int round = 0; round < 10; round++)
				{
					// The restart is launched without waiting for the shutdown, so both requests
					// overlap each round; the old instance must exit and the new one must still
					// run.
					using var shutdown = Run(shutdownArgs);
					var restarted = Run(con.BuildExeArgs("None", 0));
					Assert.True(running.WaitForExit(5000), $"round {round}: the revoked instance still runs");
					running.Dispose();
					running = restarted;
					shutdown.WaitForExit();
					Assert.False(restarted.WaitForExit(300), $"round {round}: the restarted instance stopped");
				}
				// After the rounds, a shutdown with no restart must stop the last instance.
				Run(shutdownArgs).WaitForExit();
				Assert.True(running.WaitForExit(5000), "a shutdown alone leaves the connection running");
			}
			finally
			{
				if (!running.HasExited) running.Kill();
			}
		}
	}
}
