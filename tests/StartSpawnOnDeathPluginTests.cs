using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using StartSpawnOnDeath;
using UnityEngine;
using Xunit;

// The stand-ins are static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StartSpawnOnDeath.Tests
{
	// Drives the plugin as the dedicated server and BepInEx join it: a fresh config folder, the
	// server's instances, AddComponent, frames through SendMessage("Update"), and what the plugin
	// sent, read from the handlers of the clients' RPCs.
	public sealed class StartSpawnOnDeathPluginTests : IDisposable
	{
		// SHA-256 of "localhost\nAlice", the host name and player name of the test's player.
		private const string AliceKey = "de17597482e56e03c6f4ef7bbae9b0b4648cfc8d3632680ff4f244ff26eac765";

		/// <summary>
		/// A new folder per test, so no config or pending file carries over; the constructor points
		/// Paths.ConfigPath here before any plugin is built, because the plugin base class opens
		/// its ConfigFile from that path.
		/// </summary>
		private readonly string _configPath = Path.Combine(Path.GetTempPath(), "startspawnondeath-" + Guid.NewGuid().ToString("N"));
		private readonly TextWriter _console = Console.Out;
		/// <summary>
		/// The stubbed logger writes to Console, so everything the plugin logs lands here for the
		/// Log assertions.
		/// </summary>
		private readonly StringWriter _log = new StringWriter();
		private readonly List<Rpc> _sent = new List<Rpc>();
		private GameObject _server;
		/// <summary>
		/// When false, Receive still records teleports but leaves the character where it is, which
		/// keeps the plugin retrying.
		/// </summary>
		private bool _clientsFollowTeleports = true;
		private long _nextUid = 1;

		public StartSpawnOnDeathPluginTests()
		{
			Paths.ConfigPath = _configPath;
			Console.SetOut(_log);
			// Time and the singletons are static, so each is reset or the previous test's state
			// would leak in.
			Time.realtimeSinceStartup = 0f;
			ZNet.instance = new ZNet(true);
			ZDOMan.instance = new ZDOMan();
			ZRoutedRpc.instance = new ZRoutedRpc();
			ZoneSystem.instance = new ZoneSystem();
			// At y 30 with the default SpawnYOffsetMeters of 1.5 the teleport goes to (0, 31.5,
			// 0); with 3 it resolves to (0, 33, 0).
			ZoneSystem.instance.PlaceLocation("StartTemple", new Vector3(0f, 30f, 0f));
			foreach (string method in new[] { "RPC_TeleportPlayer", "ChatMessage", "ShowMessage" })
			{
				// Since C# 5 each foreach iteration has its own method variable, so each handler
				// records its own method name.
				ZRoutedRpc.instance.Register(method, (target, args) => Receive(method, target, args));
			}
		}

		public void Dispose()
		{
			Console.SetOut(_console);
			Directory.Delete(_configPath, true);
		}

		private string Log
		{
			get { return _log.ToString(); }
		}

		private string PendingFile
		{
			get { return Path.Combine(_configPath, "startspawnondeath.pending.txt"); }
		}

		// Job 1
		[Fact]
		public void FirstStartWritesEverySettingAtItsDefaultAndAnEditedValueTakesEffect()
		{
			LoadPlugin();

			string configFile = Path.Combine(_configPath, "startspawnondeath.cfg");
			string config = File.ReadAllText(configFile);
			string[] defaults =
			{
				"[General]", "Enabled = true", "PollIntervalSeconds = 0.25", "RespawnSettleDelaySeconds = 0.5",
				"RetryIntervalSeconds = 1", "SlowRetryIntervalSeconds = 5", "FastRetryCount = 5",
				"VerificationRadiusMeters = 12", "SpawnYOffsetMeters = 1.5", "PersistPendingDeaths = true",
				"VerboseLogging = false", "[Chat]", "BroadcastDeathReturn = false",
				"AnnouncementText = {player} died and was returned to the Sacrificial Stones.", "ServerName = Server",
				"[Display]", "ShowExtendedHudAnnouncement = true",
				"HudAnnouncementText = {player} died and was returned to the Sacrificial Stones.",
				"HudDurationSeconds = 5", "HudRefreshIntervalSeconds = 0.75",
			};
			// The trailing newline makes each setting match whole, so "FastRetryCount = 5" cannot
			// match a line reading "FastRetryCount = 50".
			Assert.All(defaults, setting => Assert.Contains(setting + "\n", config));
			Assert.Contains("Start Spawn On Death 1.0.0 loaded. Clients do not need this plugin.", Log);

			File.WriteAllText(configFile, config.Replace("SpawnYOffsetMeters = 1.5", "SpawnYOffsetMeters = 3"));
			// The new plugin reads the edited file; the old one sits on a GameObject that Run no
			// longer sends Update to.
			LoadPlugin();
			Run(0.1f);
			Assert.Contains("Resolved StartTemple at (0.0, 33.0, 0.0).", Log);
		}

		// Job 2
		[Fact]
		public void DeadPlayerIsTeleportedToTheRaisedTempleAfterTheSettleDelayAndVerified()
		{
			LoadPlugin();
			ZNetPeer alice = JoinAndDie("Alice");
			// (180, -40) is about 184 m from the temple in x and z, far outside the 12 m default
			// radius.
			Respawn(alice, 180f, -40f);
			float respawnedAt = Time.realtimeSinceStartup;
			Run(5f);

			Rpc teleport = Assert.Single(Sent("RPC_TeleportPlayer"));
			Assert.Equal(alice.m_uid, teleport.Target);
			Assert.Equal(new Vector3(0f, 31.5f, 0f), (Vector3)teleport.Args[0]);
			// The teleport must come no sooner than the 0.5 s settle delay after respawn and
			// within 1.05 s of it.
			Assert.InRange(teleport.Time - respawnedAt, 0.5f, 1.05f);
			Assert.Contains("Alice died at (200.0, 0.0, -50.0); return to StartTemple queued.", Log);
			Assert.Contains("Alice return to StartTemple verified at (0.0, 31.5, 0.0).", Log);
		}

		// Job 3
		[Fact]
		public void PendingReturnIsKeptAcrossDisconnectAndRestartAndRemovedOnceVerified()
		{
			LoadPlugin();
			ZNetPeer alice = JoinAndDie("Alice");
			// Alice leaves while dead and before respawning, so her return is still pending.
			ZNet.instance.GetPeers().Remove(alice);
			Run(1f);
			Assert.Equal(new[] { AliceKey }, File.ReadAllLines(PendingFile));

			// The server restarts, and Alice joins again, alive, away from the temple.
			LoadPlugin();
			alice = Join("Alice", 100f, 100f);
			Run(3f);

			Assert.Equal(alice.m_uid, Assert.Single(Sent("RPC_TeleportPlayer")).Target);
			Assert.Contains("Alice return to StartTemple verified", Log);
			// Once the return is verified the file stays but holds no lines.
			Assert.Empty(File.ReadAllLines(PendingFile));
		}

		// Job 4
		[Fact]
		public void ChatAnnouncementGoesToEveryPeerFromTheServerName()
		{
			// LoadPlugin replaces the whole file, so every setting not listed here binds at its
			// default.
			LoadPlugin("[Chat]\nBroadcastDeathReturn = true\nServerName = Keeper");
			Respawn(JoinAndDie("Alice"), 180f, -40f);
			Run(3f);

			Rpc chat = Assert.Single(Sent("ChatMessage"));
			Assert.Equal(0L, chat.Target);
			Assert.Equal(2, chat.Args[1]);
			Assert.Equal("Keeper", ((UserInfo)chat.Args[2]).Name);
			Assert.Equal("Alice died and was returned to the Sacrificial Stones.", chat.Args[3]);
		}

		// Job 5
		[Fact]
		public void HudNoticeIsSentAtOnceAndEachRefreshUntilTheDurationEnds()
		{
			// With a 2.5 s duration and 1 s refresh, notices come at about 0, 1 and 2 s after the
			// teleport; the next would be at 3 s, past the duration, so there are three.
			LoadPlugin("[Display]\nHudDurationSeconds = 2.5\nHudRefreshIntervalSeconds = 1\nHudAnnouncementText = {player} is back");
			Respawn(JoinAndDie("Alice"), 180f, -40f);
			Run(10f);

			Rpc teleport = Assert.Single(Sent("RPC_TeleportPlayer"));
			List<Rpc> notices = Sent("ShowMessage");
			Assert.Equal(3, notices.Count);
			Assert.InRange(notices[0].Time - teleport.Time, 0f, 0.3f);
			Assert.InRange(notices[1].Time - notices[0].Time, 0.95f, 1.1f);
			Assert.InRange(notices[2].Time - notices[1].Time, 0.95f, 1.1f);
			Assert.All(notices, notice => Assert.Equal(new object[] { (int)MessageHud.MessageType.Center, "Alice is back" }, notice.Args));
			Assert.All(notices, notice => Assert.Equal(0L, notice.Target));
		}

		// Job 6
		[Fact]
		public void DisabledPluginDoesNothing()
		{
			LoadPlugin("[General]\nEnabled = false");
			Respawn(JoinAndDie("Alice"), 180f, -40f);
			Run(3f);

			Assert.Empty(_sent);
			Assert.DoesNotContain("died", Log);
		}

		// The rules that the jobs rest on.
		[Fact]
		public void TeleportIsRetriedFastThenSlowWithOneWarningWhileTheClientDoesNotMove()
		{
			_clientsFollowTeleports = false;
			LoadPlugin();
			Respawn(JoinAndDie("Alice"), 180f, -40f);
			Run(20f);

			List<float> times = Sent("RPC_TeleportPlayer").Select(rpc => rpc.Time).ToList();
			Assert.True(times.Count >= 8);
			for (int i = 1; i < times.Count; i++)
			{
				// Attempts 1 to 5 are followed by the fast interval (1 s), later ones by the slow (5 s).
				float expected = i <= 5 ? 1f : 5f;
				Assert.InRange(times[i] - times[i - 1], expected - 0.05f, expected + 0.3f);
			}
			// Exactly one log line may carry the warning, however many slow retries follow.
			Assert.Single(Log.Split('\n'), line => line.Contains("has not verified yet; continuing with slow retries."));
			Assert.DoesNotContain("verified at", Log);
		}

		[Fact]
		public void PlayerWhoRespawnsInsideTheRadiusIsVerifiedWithNoTeleport()
		{
			LoadPlugin();
			// (5, 0, 5) is about 7.1 m from the temple in x and z.
			Respawn(JoinAndDie("Alice"), 5f, 5f);
			Run(3f);

			Assert.Empty(Sent("RPC_TeleportPlayer"));
			Assert.Contains("Alice return to StartTemple verified at (5.0, 0.0, 5.0).", Log);
		}

		[Fact]
		public void StartTempleThatAppearsLateIsFoundOnTheNextFiveSecondLookup()
		{
			// An empty ZoneSystem, set before loading, so the first lookups find no temple.
			ZoneSystem.instance = new ZoneSystem();
			LoadPlugin();
			Respawn(JoinAndDie("Alice"), 180f, -40f);
			ZoneSystem.instance.PlaceLocation("StartTemple", new Vector3(0f, 30f, 0f));
			// The clock reads 2 s when the temple is placed, 4.5 s after this run and 6 s after
			// the next.
			Run(2.5f);
			Assert.Empty(Sent("RPC_TeleportPlayer"));

			Run(1.5f);
			Assert.Single(Sent("RPC_TeleportPlayer"));
		}

		[Fact]
		public void NoPendingFileIsWrittenWhenPersistenceIsOff()
		{
			LoadPlugin("[General]\nPersistPendingDeaths = false");
			JoinAndDie("Alice");

			Assert.Contains("Alice died at", Log);
			Assert.False(File.Exists(PendingFile));
		}

		[Theory]
		[InlineData("ServerName =", new[] { "Server" })]
		[InlineData("AnnouncementText =", new string[0])]
		public void BlankServerNameSendsServerAndBlankAnnouncementSendsNothing(string blankSetting, string[] senders)
		{
			LoadPlugin("[Chat]\nBroadcastDeathReturn = true\n" + blankSetting);
			Respawn(JoinAndDie("Alice"), 180f, -40f);
			Run(3f);

			// Assert.Equal compares the sequences element by element, so the empty case demands no
			// ChatMessage at all.
			Assert.Equal(senders, Sent("ChatMessage").Select(chat => ((UserInfo)chat.Args[2]).Name));
		}

		[Fact]
		public void GameInstanceThatIsNotTheServerPollsNothing()
		{
			// Set before LoadPlugin so the plugin sees a client instance from its first frame.
			ZNet.instance = new ZNet(false);
			LoadPlugin();
			Respawn(JoinAndDie("Alice"), 180f, -40f);
			Run(3f);

			Assert.Empty(_sent);
			Assert.DoesNotContain("died", Log);
		}

		// Writes the given settings into the .cfg where there are any, then loads a new plugin, as a
		// server start does.
		private void LoadPlugin(string settings = null)
		{
			// With no settings the existing .cfg is kept, which the first test relies on to reload
			// its edit; the folder is created because no Bind has saved into it yet.
			if (settings != null)
			{
				Directory.CreateDirectory(_configPath);
				File.WriteAllText(Path.Combine(_configPath, "startspawnondeath.cfg"), settings + "\n");
			}
			// A new GameObject each time, so only the newest plugin gets Update from Run.
			_server = new GameObject();
			_server.AddComponent<StartSpawnOnDeathPlugin>();
		}

		private void Run(float seconds)
		{
			// Rounded to whole 0.05 s frames: Run(0.1f) is 2 frames and Run(1f) is 20, with the
			// clock moved before each Update.
			for (int frame = (int)Math.Round(seconds / 0.05f); frame > 0; frame--)
			{
				Time.realtimeSinceStartup += 0.05f;
				_server.SendMessage("Update");
			}
		}

		private ZNetPeer Join(string name, float x, float z)
		{
			ZNetPeer peer = new ZNetPeer(true);
			peer.m_uid = _nextUid++;
			peer.m_playerName = name;
			peer.m_socket = new LocalSocket("localhost");
			peer.m_characterID = ZDOMan.instance.CreateCharacterZDO(new Vector3(x, 0f, z)).m_uid;
			ZNet.instance.GetPeers().Add(peer);
			return peer;
		}

		private ZNetPeer JoinAndDie(string name)
		{
			// Alive for 1 s at (200, 0, -50) so the plugin sees her, then dead for 1 s more:
			// JoinAndDie always advances the clock by 2 s.
			ZNetPeer peer = Join(name, 200f, -50f);
			Run(1f);
			ZDOMan.instance.GetZDO(peer.m_characterID).Set("dead", true);
			Run(1f);
			return peer;
		}

		private static void Respawn(ZNetPeer peer, float x, float z)
		{
			ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
			// No frames run here; the caller's next Run lets the plugin see the change.
			character.Set("dead", false);
			character.SetPosition(new Vector3(x, 0f, z));
		}

		private List<Rpc> Sent(string method)
		{
			return _sent.Where(rpc => rpc.Method == method).ToList();
		}

		// The clients' side: records each call, and a teleported client moves there.
		private void Receive(string method, long target, object[] args)
		{
			_sent.Add(new Rpc { Method = method, Target = target, Args = args, Time = Time.realtimeSinceStartup });
			// A target of 0, or a peer that has left, finds no peer, so the call is recorded but
			// nothing moves.
			ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == target);
			if (method == "RPC_TeleportPlayer" && _clientsFollowTeleports && peer != null)
			{
				ZDOMan.instance.GetZDO(peer.m_characterID).SetPosition((Vector3)args[0]);
			}
		}

		private sealed class Rpc
		{
			public string Method;
			public long Target;
			public object[] Args;
			public float Time;
		}
	}
}
