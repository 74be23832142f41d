// The host's part: a dedicated server with BepInEx that loads the plugin and runs its frames, and
// the vanilla clients that connect to it, driven by commands read from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace StartSpawnOnDeath.Example
{
	internal static class Program
	{
		/// <summary>
		/// Each wait step advances the clock by this much and runs one Update, so "wait 1" runs 20
		/// frames; the count is rounded, so "wait 0.07" gives Math.Round(1.4) = 1 frame, and a zero
		/// or negative wait runs none.
		/// </summary>
		private const float FrameSeconds = 0.05f;

		/// <summary>
		/// Names match case-sensitively; a second join with a name already in use replaces the
		/// entry here, while the earlier peer stays in ZNet's peer list.
		/// </summary>
		private static readonly Dictionary<string, ZNetPeer> _players = new Dictionary<string, ZNetPeer>(StringComparer.Ordinal);
		/// <summary>
		/// Starts at 1 so no player gets uid 0, the target that the stubbed routed RPC treats as
		/// every peer.
		/// </summary>
		private static long _nextUid = 1;

		private static void Main()
		{
			ZNet.instance = new ZNet(true);
			ZDOMan.instance = new ZDOMan();
			ZRoutedRpc.instance = new ZRoutedRpc();
			ZoneSystem.instance = new ZoneSystem();
			RegisterClientRpcs();

			// AddComponent runs the plugin's Awake at once, so the singletons and the client
			// handlers must already be set up.
			GameObject server = new GameObject();
			server.AddComponent<StartSpawnOnDeathPlugin>();

			string line;
			// Reading stops at end of input; a blank line splits into no words, matches no command
			// and is reported as unreadable.
			while ((line = Console.ReadLine()) != null)
			{
				if (!RunCommand(server, line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
				{
					Console.WriteLine("cannot read: " + line);
				}
			}
		}

		// The vanilla client's side of the three RPCs that the plugin sends.
		private static void RegisterClientRpcs()
		{
			// Every peer whose uid equals the target has its character moved; a target of 0 or an
			// unknown uid matches none and moves nothing.
			ZRoutedRpc.instance.Register("RPC_TeleportPlayer", (target, args) =>
			{
				foreach (ZNetPeer peer in ZNet.instance.GetPeers())
				{
					if (peer.m_uid == target)
					{
						Vector3 position = (Vector3)args[0];
						ZDOMan.instance.GetZDO(peer.m_characterID).SetPosition(position);
						Console.WriteLine("[client " + peer.m_playerName + "] teleported to " + Format(position));
					}
				}
			});
			ZRoutedRpc.instance.Register("ChatMessage", (target, args) => Console.WriteLine("[chat] <" + ((UserInfo)args[2]).Name + "> " + args[3]));
			ZRoutedRpc.instance.Register("ShowMessage", (target, args) => Console.WriteLine("[hud] " + args[1]));
		}

		private static bool RunCommand(GameObject server, string[] words)
		{
			string command = words.Length > 0 ? words[0] : string.Empty;
			// Every word after the command is a number, but for the player's name where one is given.
			int firstNumber = command == "temple" || command == "wait" ? 1 : 2;
			// Sized to words so that numbers[i] pairs with words[i]; slots before firstNumber stay
			// 0. For "join Bob 10 20", numbers[2] = 10 and numbers[3] = 20. One unparsable word
			// rejects the line before its word count is checked.
			float[] numbers = new float[words.Length];
			for (int i = firstNumber; i < words.Length; i++)
			{
				if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
				{
					return false;
				}
			}
			if (command == "temple" && words.Length == 4)
			{
				ZoneSystem.instance.PlaceLocation("StartTemple", new Vector3(numbers[1], numbers[2], numbers[3]));
				return true;
			}
			if (command == "wait" && words.Length == 2)
			{
				for (int frame = (int)Math.Round(numbers[1] / FrameSeconds); frame > 0; frame--)
				{
					// The clock moves before Update, so each frame sees the time it runs at.
					Time.realtimeSinceStartup += FrameSeconds;
					server.SendMessage("Update");
				}
				return true;
			}
			if (command == "join" && words.Length == 4)
			{
				ZNetPeer joined = new ZNetPeer(true);
				joined.m_uid = _nextUid++;
				joined.m_playerName = words[1];
				joined.m_socket = new LocalSocket("localhost");
				joined.m_characterID = ZDOMan.instance.CreateCharacterZDO(new Vector3(numbers[2], 0f, numbers[3])).m_uid;
				ZNet.instance.GetPeers().Add(joined);
				_players[words[1]] = joined;
				return true;
			}
			// die and leave take only a name; respawn takes a name, x and z.
			bool takesName = ((command == "die" || command == "leave") && words.Length == 2) || (command == "respawn" && words.Length == 4);
			if (!takesName)
			{
				return false;
			}
			ZNetPeer peer;
			if (!_players.TryGetValue(words[1], out peer))
			{
				// Returning true reports an unknown name once, and not also as an unreadable line.
				Console.WriteLine(words[1] + " is not connected");
				return true;
			}
			ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
			if (command == "die")
			{
				// Only the ZDO changes here; the plugin can react only on the frames that a later
				// wait runs.
				character.Set("dead", true);
			}
			else if (command == "respawn")
			{
				character.Set("dead", false);
				character.SetPosition(new Vector3(numbers[2], 0f, numbers[3]));
			}
			else
			{
				// The character ZDO stays in ZDOMan after the peer leaves.
				ZNet.instance.GetPeers().Remove(peer);
				_players.Remove(words[1]);
			}
			return true;
		}

		private static string Format(Vector3 p)
		{
			return "(" + p.x.ToString("0.0") + ", " + p.y.ToString("0.0") + ", " + p.z.ToString("0.0") + ")";
		}
	}
}
