/*
 * Runs on a dedicated server and watches each ready peer's character ZDO for its "dead" flag. When
 * a death is seen it sets a pending-return latch. Once the player is alive again and a settle
 * delay has passed, it sends routed teleport RPCs to the resolved StartTemple position until the
 * ZDO's horizontal position falls inside a radius. Latches are keyed by a SHA-256 hash of host and
 * player name and can be written to a text file so they outlive disconnects and restarts. Update
 * drives everything on a throttled poll, and a verified return clears the latch and can trigger a
 * chat message and a repeated center-screen notice.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;

namespace StartSpawnOnDeath
{
	// Server-side plugin. Forces a player who has died back to the StartTemple (Sacrificial Stones)
	// spawn after they respawn. A vanilla client can be affected because the dedicated server owns
	// the player's live character ZDO and sends RPC_TeleportPlayer to that client.
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	public sealed class StartSpawnOnDeathPlugin : BaseUnityPlugin
	{
		public const string PluginGuid = "startspawnondeath";
		public const string PluginName = "Start Spawn On Death";
		public const string PluginVersion = "1.0.0";

		private ConfigEntry<bool> _enabled;
		private ConfigEntry<float> _pollInterval;
		private ConfigEntry<float> _respawnSettleDelay;
		private ConfigEntry<float> _retryInterval;
		private ConfigEntry<float> _slowRetryInterval;
		private ConfigEntry<int> _fastRetryCount;
		private ConfigEntry<float> _verificationRadius;
		private ConfigEntry<float> _spawnYOffset;
		private ConfigEntry<bool> _persistPendingDeaths;
		private ConfigEntry<bool> _verboseLogging;
		private ConfigEntry<bool> _broadcastChatAnnouncement;
		private ConfigEntry<string> _chatAnnouncementText;
		private ConfigEntry<string> _serverChatName;
		private ConfigEntry<bool> _showExtendedHudAnnouncement;
		private ConfigEntry<string> _hudAnnouncementText;
		private ConfigEntry<float> _hudAnnouncementDuration;
		private ConfigEntry<float> _hudRefreshInterval;

		/// <summary>
		/// Per-connection state keyed by peer uid. It is rebuilt for each connection, and the
		/// stable key is what carries a latch from one connection to the next.
		/// </summary>
		private readonly Dictionary<long, PlayerState> _states = new Dictionary<long, PlayerState>();
		/// <summary>
		/// Stable keys of players with an unfinished return. It is filled even when persistence is
		/// off, so a reconnect within the same session still restores the latch; only the file
		/// write depends on the setting.
		/// </summary>
		private readonly HashSet<string> _persistedPending = new HashSet<string>(StringComparer.Ordinal);
		private readonly List<HudNotice> _hudNotices = new List<HudNotice>();

		/// <summary>
		/// Timestamps in realtimeSinceStartup seconds. Both start at zero, so the first server
		/// Update polls and looks up the spawn immediately.
		/// </summary>
		private float _nextPoll;
		private float _nextSpawnLookup;
		/// <summary>
		/// _spawnPosition is meaningful only once this is true, and after that the location is
		/// never looked up again.
		/// </summary>
		private bool _spawnResolved;
		private Vector3 _spawnPosition;
		private string _pendingFilePath;

		private void Awake()
		{
			_enabled = Config.Bind("General", "Enabled", true, "Enable server-side forced return to StartTemple after player death.");
			_pollInterval = Config.Bind("General", "PollIntervalSeconds", 0.25f, "How often the dedicated server checks player death/respawn ZDO state.");
			_respawnSettleDelay = Config.Bind("General", "RespawnSettleDelaySeconds", 0.50f, "Delay after the player is seen alive again before the first forced teleport.");
			_retryInterval = Config.Bind("General", "RetryIntervalSeconds", 1.00f, "Delay between initial teleport retries while waiting for the client position to update.");
			_slowRetryInterval = Config.Bind("General", "SlowRetryIntervalSeconds", 5.00f, "Retry interval after the fast retry count has been exceeded. The latch is never dropped until verified.");
			_fastRetryCount = Config.Bind("General", "FastRetryCount", 5, "Number of quick teleport attempts before switching to the slower retry interval.");
			_verificationRadius = Config.Bind("General", "VerificationRadiusMeters", 12.0f, "Horizontal distance from StartTemple considered a successful return to spawn.");
			_spawnYOffset = Config.Bind("General", "SpawnYOffsetMeters", 1.50f, "Vertical safety offset added to the StartTemple position.");
			_persistPendingDeaths = Config.Bind("General", "PersistPendingDeaths", true, "Remember an uncompleted death->spawn return across disconnects/server restarts.");
			_verboseLogging = Config.Bind("General", "VerboseLogging", false, "Write extra state-machine details to the BepInEx log.");
			_broadcastChatAnnouncement = Config.Bind("Chat", "BroadcastDeathReturn", false, "Broadcast a vanilla chat message to all connected players after a death return to StartTemple is verified.");
			_chatAnnouncementText = Config.Bind("Chat", "AnnouncementText", "{player} died and was returned to the Sacrificial Stones.", "Chat announcement. Use {player} for the player's name.");
			_serverChatName = Config.Bind("Chat", "ServerName", "Server", "Name shown as the sender of server chat announcements.");
			_showExtendedHudAnnouncement = Config.Bind("Display", "ShowExtendedHudAnnouncement", true, "Also show a center-screen death-return notice. This is refreshed by the server so vanilla clients see it for longer.");
			_hudAnnouncementText = Config.Bind("Display", "HudAnnouncementText", "{player} died and was returned to the Sacrificial Stones.", "Center-screen announcement. Use {player} for the player's name.");
			_hudAnnouncementDuration = Config.Bind("Display", "HudDurationSeconds", 5.0f, "Approximate number of seconds to keep the center-screen notice visible. Set to 0 to disable it.");
			_hudRefreshInterval = Config.Bind("Display", "HudRefreshIntervalSeconds", 0.75f, "How often the server refreshes the vanilla center-screen notice while it is active. Lower values look more continuous but send more RPCs.");

			// The path must be set before LoadPendingDeaths. Loading comes after the binds because
			// it reads the persistence setting.
			_pendingFilePath = System.IO.Path.Combine(Paths.ConfigPath, "startspawnondeath.pending.txt");
			LoadPendingDeaths();

			Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Clients do not need this plugin.");
		}

		private void Update()
		{
			if (!_enabled.Value)
			{
				return;
			}

			float now = Time.realtimeSinceStartup;
			// HUD refresh runs every frame, ahead of the poll gate, so a refresh interval shorter
			// than the poll interval is still honoured.
			UpdateHudAnnouncements(now);

			if (now < _nextPoll)
			{
				return;
			}
			// The poll interval has a floor of 0.1 s. A configured 0 therefore gives at most ten
			// polls per second.
			_nextPoll = now + Mathf.Max(0.1f, _pollInterval.Value);

			ZNet zNet = ZNet.instance;
			if (zNet == null || !zNet.IsServer())
			{
				return;
			}

			// The deadline is set before the attempt, so a failed lookup is retried no sooner than
			// five seconds later.
			if (!_spawnResolved && now >= _nextSpawnLookup)
			{
				_nextSpawnLookup = now + 5.0f;
				TryResolveStartTemple();
			}

			List<ZNetPeer> peers = zNet.GetPeers();
			if (peers == null)
			{
				return;
			}

			HashSet<long> connectedPeers = new HashSet<long>();
			// Iteration runs over a copy of the peer list rather than the live list.
			List<ZNetPeer> peerSnapshot = new List<ZNetPeer>(peers);
			for (int i = 0; i < peerSnapshot.Count; i++)
			{
				ZNetPeer peer = peerSnapshot[i];
				if (peer == null || peer.m_uid == 0)
				{
					continue;
				}
				// Peers that are not ready yet still count as connected, so CleanupDisconnected
				// keeps their state.
				connectedPeers.Add(peer.m_uid);
				if (!peer.IsReady())
				{
					continue;
				}
				// State is created as soon as the peer is ready, even before it has a character,
				// so a persisted latch is restored early.
				PlayerState state = GetOrCreateState(peer);
				if (peer.m_characterID.IsNone() || ZDOMan.instance == null)
				{
					continue;
				}
				ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
				if (zdo == null)
				{
					continue;
				}
				// A missing "dead" key reads as alive.
				bool dead = zdo.GetBool("dead", false);
				UpdatePlayerState(peer, zdo, state, dead, now);
			}

			CleanupDisconnected(connectedPeers);
		}

		/// <summary>
		/// The player name and key are captured once, when the state is first created for this uid.
		/// </summary>
		private PlayerState GetOrCreateState(ZNetPeer peer)
		{
			PlayerState state;
			if (_states.TryGetValue(peer.m_uid, out state))
			{
				return state;
			}
			string key = BuildStablePlayerKey(peer);
			state = new PlayerState();
			state.StableKey = key;
			state.PlayerName = string.IsNullOrEmpty(peer.m_playerName) ? "<unknown>" : peer.m_playerName;
			state.PendingTeleport = _persistedPending.Contains(key);
			_states[peer.m_uid] = state;
			if (state.PendingTeleport)
			{
				Logger.LogInfo("Restored pending return-to-spawn latch for " + state.PlayerName + ".");
			}
			return state;
		}

		private void UpdatePlayerState(ZNetPeer peer, ZDO zdo, PlayerState state, bool dead, float now)
		{
			// On the first sample there is no earlier value to compare against. A dead character
			// queues the return, and an alive one with a restored latch starts enforcement with
			// AliveSince set to now, so the settle delay still applies.
			if (!state.SeenCharacter)
			{
				state.SeenCharacter = true;
				state.LastDead = dead;
				if (dead)
				{
					MarkDeathPending(state, zdo.GetPosition());
				}
				else if (state.PendingTeleport)
				{
					state.AliveSince = now;
					EnforceReturnToSpawn(peer, zdo, state, now);
				}
				return;
			}

			if (dead)
			{
				// The latch is marked only on the alive-to-dead edge or when no latch is set.
				// Polling a corpse repeatedly therefore does not re-log or rewrite the file.
				if (!state.LastDead || !state.PendingTeleport)
				{
					MarkDeathPending(state, zdo.GetPosition());
				}
				state.LastDead = true;
				state.AliveSince = -1f;
				return;
			}

			// On the dead-to-alive edge the attempt counters reset, so each death gets a fresh
			// fast-retry cycle, and the settle delay counts from this poll.
			if (state.LastDead)
			{
				state.AliveSince = now;
				state.TeleportAttempts = 0;
				state.NextTeleportAttempt = 0f;
				if (_verboseLogging.Value)
				{
					Logger.LogInfo(state.PlayerName + " is alive again; waiting briefly before enforcing StartTemple.");
				}
			}
			state.LastDead = false;

			if (state.PendingTeleport)
			{
				// If no alive time was recorded, the settle delay is measured from this poll.
				if (state.AliveSince < 0f)
				{
					state.AliveSince = now;
				}
				EnforceReturnToSpawn(peer, zdo, state, now);
			}
		}

		private void MarkDeathPending(PlayerState state, Vector3 deathPosition)
		{
			state.PendingTeleport = true;
			state.AliveSince = -1f;
			state.NextTeleportAttempt = 0f;
			state.TeleportAttempts = 0;
			// Add runs first, so the file is rewritten only when the key is new. A second death
			// before completion causes no extra write.
			if (_persistedPending.Add(state.StableKey) && _persistPendingDeaths.Value)
			{
				SavePendingDeaths();
			}
			Logger.LogInfo(state.PlayerName + " died at " + FormatVector(deathPosition) + "; return to StartTemple queued.");
		}

		private void EnforceReturnToSpawn(ZNetPeer peer, ZDO zdo, PlayerState state, float now)
		{
			// Until StartTemple is resolved, the latch simply stays set and is retried on later
			// polls.
			if (!_spawnResolved)
			{
				return;
			}

			Vector3 currentPosition = zdo.GetPosition();
			float distance = HorizontalDistance(currentPosition, _spawnPosition);
			// Verification happens before the settle and retry gates, so a player already near
			// spawn completes without any teleport. With a radius of 12, a player 10 m east and 5
			// m north of spawn is at sqrt(100+25)≈11.2 m and passes, whatever their height. The
			// radius has a floor of 1 m.
			if (distance <= Mathf.Max(1.0f, _verificationRadius.Value))
			{
				CompletePendingReturn(state, currentPosition);
				return;
			}

			// Example: alive at t=100 with a 0.5 s delay gives a first teleport on the first poll
			// at or after t=100.5.
			if (now < state.AliveSince + Mathf.Max(0.0f, _respawnSettleDelay.Value))
			{
				return;
			}
			if (now < state.NextTeleportAttempt || ZRoutedRpc.instance == null)
			{
				return;
			}

			// Vanilla RPC_TeleportPlayer; the final argument requests a distant teleport.
			ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "RPC_TeleportPlayer", _spawnPosition, Quaternion.identity, true);
			state.TeleportAttempts++;
			// With FastRetryCount 5, attempts 1 to 5 are spaced by RetryInterval (floor 0.25 s).
			// From attempt 6 on they use SlowRetryInterval (floor 1 s), and retries never stop
			// while the latch is unverified.
			float retryDelay = state.TeleportAttempts <= Math.Max(1, _fastRetryCount.Value)
				? Mathf.Max(0.25f, _retryInterval.Value)
				: Mathf.Max(1.0f, _slowRetryInterval.Value);
			state.NextTeleportAttempt = now + retryDelay;

			if (state.TeleportAttempts == 1)
			{
				Logger.LogInfo("Teleporting " + state.PlayerName + " to StartTemple at " + FormatVector(_spawnPosition) + ".");
			}
			else if (_verboseLogging.Value)
			{
				Logger.LogInfo("Retrying StartTemple teleport for " + state.PlayerName + " (attempt " + state.TeleportAttempts + ").");
			}

			// This fires exactly once, on the first attempt that uses the slow interval.
			if (state.TeleportAttempts == Math.Max(1, _fastRetryCount.Value) + 1)
			{
				Logger.LogWarning("StartTemple return for " + state.PlayerName + " has not verified yet; continuing with slow retries.");
			}
		}

		private void CompletePendingReturn(PlayerState state, Vector3 verifiedPosition)
		{
			state.PendingTeleport = false;
			state.AliveSince = -1f;
			state.NextTeleportAttempt = 0f;
			state.TeleportAttempts = 0;
			// The file is rewritten only if the key was actually present in the set.
			if (_persistedPending.Remove(state.StableKey) && _persistPendingDeaths.Value)
			{
				SavePendingDeaths();
			}
			Logger.LogInfo(state.PlayerName + " return to StartTemple verified at " + FormatVector(verifiedPosition) + ".");
			BroadcastReturnAnnouncement(state);
			QueueExtendedHudAnnouncement(state);
		}

		private void BroadcastReturnAnnouncement(PlayerState state)
		{
			if (!_broadcastChatAnnouncement.Value || ZRoutedRpc.instance == null)
			{
				return;
			}
			try
			{
				// A null template is treated as empty. Every {player} is replaced, and a blank
				// result suppresses the broadcast.
				string text = (_chatAnnouncementText.Value ?? string.Empty).Replace("{player}", state.PlayerName ?? "<unknown>");
				if (string.IsNullOrWhiteSpace(text))
				{
					return;
				}
				// A blank sender name falls back to "Server", and any other name is trimmed.
				string serverName = string.IsNullOrWhiteSpace(_serverChatName.Value) ? "Server" : _serverChatName.Value.Trim();
				UserInfo chatUser = new UserInfo();
				chatUser.Name = serverName;
				chatUser.UserId = new Splatform.PlatformUserID("Bot", 0UL, false);
				// Same routed RPC vanilla uses for Chat.SendText. Target 0 = all peers.
				ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", _spawnPosition, 2, chatUser, text);
			}
			catch (Exception ex)
			{
				Logger.LogWarning("Failed to broadcast return-to-spawn chat announcement: " + ex.Message);
			}
		}

		private void QueueExtendedHudAnnouncement(PlayerState state)
		{
			// A duration of zero or less disables the notice. Any positive duration is raised to
			// at least 0.5 s.
			if (!_showExtendedHudAnnouncement.Value || _hudAnnouncementDuration.Value <= 0.0f)
			{
				return;
			}
			string text = (_hudAnnouncementText.Value ?? string.Empty).Replace("{player}", state.PlayerName ?? "<unknown>");
			if (string.IsNullOrWhiteSpace(text))
			{
				return;
			}
			float now = Time.realtimeSinceStartup;
			HudNotice notice = new HudNotice();
			notice.Message = text;
			notice.Until = now + Mathf.Max(0.5f, _hudAnnouncementDuration.Value);
			notice.NextSend = now;
			_hudNotices.Add(notice);
			// The first message goes out immediately, and later refreshes come from
			// UpdateHudAnnouncements.
			SendHudMessage(text);
			notice.NextSend = now + Mathf.Max(0.25f, _hudRefreshInterval.Value);
		}

		private void UpdateHudAnnouncements(float now)
		{
			// Without a routed RPC instance, notices are neither sent nor expired here; they
			// expire on a later frame.
			if (_hudNotices.Count == 0 || ZRoutedRpc.instance == null)
			{
				return;
			}
			float refreshInterval = Mathf.Max(0.25f, _hudRefreshInterval.Value);
			// Iterating backwards lets RemoveAt drop expired notices without skipping any. With a
			// 5 s duration and 0.75 s refresh, roughly seven messages are sent before removal.
			for (int i = _hudNotices.Count - 1; i >= 0; i--)
			{
				HudNotice notice = _hudNotices[i];
				if (now >= notice.Until)
				{
					_hudNotices.RemoveAt(i);
					continue;
				}
				if (now >= notice.NextSend)
				{
					SendHudMessage(notice.Message);
					notice.NextSend = now + refreshInterval;
				}
			}
		}

		private void SendHudMessage(string message)
		{
			try
			{
				// target=0 lets every connected client show it.
				ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.Center, message);
			}
			catch (Exception ex)
			{
				Logger.LogWarning("Failed to show extended return-to-spawn HUD announcement: " + ex.Message);
			}
		}

		private bool TryResolveStartTemple()
		{
			ZoneSystem zoneSystem = ZoneSystem.instance;
			if (zoneSystem == null)
			{
				return false;
			}
			try
			{
				ZoneSystem.LocationInstance location;
				// This picks the StartTemple instance closest to the world origin.
				if (!zoneSystem.FindClosestLocation("StartTemple", Vector3.zero, out location))
				{
					if (_verboseLogging.Value)
					{
						Logger.LogWarning("StartTemple is not available yet; will retry.");
					}
					return false;
				}
				_spawnPosition = location.m_position;
				// The Y offset is applied once, at resolution, so a later config change takes
				// effect only after the next resolution.
				_spawnPosition.y += _spawnYOffset.Value;
				_spawnResolved = true;
				Logger.LogInfo("Resolved StartTemple at " + FormatVector(_spawnPosition) + ".");
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogWarning("Could not resolve StartTemple yet: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Only in-memory state is dropped. The latch stays in _persistedPending, and
		/// GetOrCreateState restores it when the player reconnects.
		/// </summary>
		private void CleanupDisconnected(HashSet<long> connected)
		{
			if (_states.Count == 0)
			{
				return;
			}
			List<long> toRemove = new List<long>();
			foreach (var pair in _states)
			{
				if (!connected.Contains(pair.Key))
				{
					toRemove.Add(pair.Key);
				}
			}
			// Keys are collected first and removed in a second pass, because the dictionary cannot
			// change while it is being enumerated.
			for (int i = 0; i < toRemove.Count; i++)
			{
				PlayerState state = _states[toRemove[i]];
				if (_verboseLogging.Value && state.PendingTeleport)
				{
					Logger.LogInfo(state.PlayerName + " disconnected with a pending StartTemple return; latch remains persisted.");
				}
				_states.Remove(toRemove[i]);
			}
		}

		/// <summary>
		/// Builds a 64-character lowercase hex SHA-256 of host, a newline and player name. The same
		/// name from a different host gives a different key. If both parts are empty it hashes the
		/// uid instead, which ties the latch to that one connection.
		/// </summary>
		private string BuildStablePlayerKey(ZNetPeer peer)
		{
			string host = string.Empty;
			try
			{
				if (peer.m_socket != null)
				{
					host = peer.m_socket.GetHostName() ?? string.Empty;
				}
			}
			catch
			{
				host = string.Empty;
			}
			string playerName = peer.m_playerName ?? string.Empty;
			string raw = host + "\n" + playerName;
			if (string.IsNullOrEmpty(host) && string.IsNullOrEmpty(playerName))
			{
				raw = peer.m_uid.ToString();
			}
			using (SHA256 sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
				StringBuilder sb = new StringBuilder(hash.Length * 2);
				for (int i = 0; i < hash.Length; i++)
				{
					sb.Append(hash[i].ToString("x2"));
				}
				return sb.ToString();
			}
		}

		private void LoadPendingDeaths()
		{
			if (!_persistPendingDeaths.Value)
			{
				return;
			}
			try
			{
				if (!System.IO.File.Exists(_pendingFilePath))
				{
					return;
				}
				string[] lines = System.IO.File.ReadAllLines(_pendingFilePath);
				for (int i = 0; i < lines.Length; i++)
				{
					// Lines are trimmed and blank ones skipped. On an error, keys read before the
					// failure stay loaded.
					string key = lines[i].Trim();
					if (key.Length > 0)
					{
						_persistedPending.Add(key);
					}
				}
				if (_persistedPending.Count > 0)
				{
					Logger.LogInfo("Loaded " + _persistedPending.Count + " persisted pending death latch(es).");
				}
			}
			catch (Exception ex)
			{
				Logger.LogWarning("Failed to load pending-death persistence file: " + ex.Message);
			}
		}

		private void SavePendingDeaths()
		{
			try
			{
				// The whole set is rewritten in ordinal order, one key per line, which is the
				// format LoadPendingDeaths reads.
				List<string> lines = new List<string>(_persistedPending);
				lines.Sort(StringComparer.Ordinal);
				System.IO.File.WriteAllLines(_pendingFilePath, lines.ToArray());
			}
			catch (Exception ex)
			{
				Logger.LogWarning("Failed to save pending-death persistence file: " + ex.Message);
			}
		}

		/// <summary>
		/// The Y axis is ignored, so the spawn offset and terrain height do not affect
		/// verification.
		/// </summary>
		private static float HorizontalDistance(Vector3 a, Vector3 b)
		{
			float dx = a.x - b.x;
			float dz = a.z - b.z;
			return Mathf.Sqrt(dx * dx + dz * dz);
		}

		private static string FormatVector(Vector3 p)
		{
			return "(" + p.x.ToString("0.0") + ", " + p.y.ToString("0.0") + ", " + p.z.ToString("0.0") + ")";
		}

		private sealed class PlayerState
		{
			public string StableKey;
			public string PlayerName;
			public bool SeenCharacter;
			/// <summary>
			/// The previous poll's dead flag, used to detect death and respawn edges.
			/// </summary>
			public bool LastDead;
			public bool PendingTeleport;
			/// <summary>
			/// A value of -1 means the player has not been seen alive since the latch was set.
			/// </summary>
			public float AliveSince = -1.0f;
			public float NextTeleportAttempt;
			public int TeleportAttempts;
		}

		private sealed class HudNotice
		{
			public string Message;
			/// <summary>
			/// Both times are in realtimeSinceStartup seconds: Until is the expiry and NextSend the
			/// next refresh.
			/// </summary>
			public float Until;
			public float NextSend;
		}
	}
}
