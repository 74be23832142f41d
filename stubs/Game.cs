// Stand-in for the game's dedicated server: its network, its world objects (ZDOs), its routed
// RPCs and its world locations. It is not on these machines: this holds only what the plugin,
// the example and the tests call, and the host (example/ or a test) plays the server and clients.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ZNet
{
	public static ZNet instance;

	private readonly bool _isServer;
	private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

	public ZNet(bool isServer)
	{
		_isServer = isServer;
	}

	public bool IsServer()
	{
		return _isServer;
	}

	// The connected peers; the host adds one on connect and removes it on disconnect.
	public List<ZNetPeer> GetPeers()
	{
		return _peers;
	}
}

public sealed class ZNetPeer
{
	public long m_uid;
	public ZDOID m_characterID;
	public string m_playerName;
	public ISocket m_socket;

	private readonly bool _ready;

	public ZNetPeer(bool ready)
	{
		_ready = ready;
	}

	public bool IsReady()
	{
		return _ready;
	}
}

public interface ISocket
{
	string GetHostName();
}

// The connection of one client, known by the host name it connected from.
public sealed class LocalSocket : ISocket
{
	private readonly string _hostName;

	public LocalSocket(string hostName)
	{
		_hostName = hostName;
	}

	public string GetHostName()
	{
		return _hostName;
	}
}

public struct ZDOID
{
	public readonly long m_id;

	public ZDOID(long id)
	{
		m_id = id;
	}

	public bool IsNone()
	{
		return m_id == 0;
	}
}

public sealed class ZDO
{
	public readonly ZDOID m_uid;

	private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>(StringComparer.Ordinal);
	private Vector3 _position;

	public ZDO(ZDOID uid, Vector3 position)
	{
		m_uid = uid;
		_position = position;
	}

	public bool GetBool(string name, bool defaultValue)
	{
		bool value;
		return _bools.TryGetValue(name, out value) ? value : defaultValue;
	}

	public void Set(string name, bool value)
	{
		_bools[name] = value;
	}

	public Vector3 GetPosition()
	{
		return _position;
	}

	public void SetPosition(Vector3 position)
	{
		_position = position;
	}
}

public sealed class ZDOMan
{
	public static ZDOMan instance;

	private readonly Dictionary<long, ZDO> _zdos = new Dictionary<long, ZDO>();
	private long _nextId = 1;

	// Makes the ZDO of a player's character, which the server owns.
	public ZDO CreateCharacterZDO(Vector3 position)
	{
		ZDO zdo = new ZDO(new ZDOID(_nextId++), position);
		_zdos[zdo.m_uid.m_id] = zdo;
		return zdo;
	}

	public ZDO GetZDO(ZDOID id)
	{
		ZDO zdo;
		return _zdos.TryGetValue(id.m_id, out zdo) ? zdo : null;
	}
}

public sealed class ZRoutedRpc
{
	public static ZRoutedRpc instance;

	private readonly Dictionary<string, List<Action<long, object[]>>> _handlers = new Dictionary<string, List<Action<long, object[]>>>(StringComparer.Ordinal);

	// The host registers the clients' side of a method; a handler gets the target peer's uid
	// (0 for every peer) and the call's arguments.
	public void Register(string method, Action<long, object[]> handler)
	{
		List<Action<long, object[]>> handlers;
		if (!_handlers.TryGetValue(method, out handlers))
		{
			handlers = new List<Action<long, object[]>>();
			_handlers[method] = handlers;
		}
		handlers.Add(handler);
	}

	public void InvokeRoutedRPC(long target, string method, params object[] args)
	{
		List<Action<long, object[]>> handlers;
		if (!_handlers.TryGetValue(method, out handlers))
		{
			return;
		}
		foreach (Action<long, object[]> handler in handlers)
		{
			handler(target, args);
		}
	}
}

public sealed class ZoneSystem
{
	public static ZoneSystem instance;

	private readonly List<KeyValuePair<string, LocationInstance>> _locations = new List<KeyValuePair<string, LocationInstance>>();

	public struct LocationInstance
	{
		public Vector3 m_position;
	}

	// The host places a named location in the world.
	public void PlaceLocation(string name, Vector3 position)
	{
		LocationInstance location = new LocationInstance();
		location.m_position = position;
		_locations.Add(new KeyValuePair<string, LocationInstance>(name, location));
	}

	public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
	{
		closest = default(LocationInstance);
		bool found = false;
		float closestDistance = float.MaxValue;
		foreach (KeyValuePair<string, LocationInstance> pair in _locations)
		{
			Vector3 p = pair.Value.m_position;
			float distance = (p.x - point.x) * (p.x - point.x) + (p.y - point.y) * (p.y - point.y) + (p.z - point.z) * (p.z - point.z);
			if (pair.Key == name && distance < closestDistance)
			{
				closest = pair.Value;
				closestDistance = distance;
				found = true;
			}
		}
		return found;
	}
}

public sealed class MessageHud
{
	public enum MessageType
	{
		Center
	}
}

public sealed class UserInfo
{
	public string Name;
	public Splatform.PlatformUserID UserId;
}

namespace Splatform
{
	public struct PlatformUserID
	{
		public readonly string m_platform;
		public readonly ulong m_id;
		public readonly bool m_isValid;

		public PlatformUserID(string platform, ulong id, bool isValid)
		{
			m_platform = platform;
			m_id = id;
			m_isValid = isValid;
		}
	}
}
