// Stand-in for the Unity engine that runs the game's dedicated server. It is not on these
// machines: this holds only what the plugin, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour
	{
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero
		{
			get { return new Vector3(0f, 0f, 0f); }
		}
	}

	public struct Quaternion
	{
		public float w;

		public static Quaternion identity
		{
			get { return new Quaternion { w = 1f }; }
		}
	}

	public static class Mathf
	{
		public static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		public static float Sqrt(float f)
		{
			return (float)Math.Sqrt(f);
		}
	}

	public static class Time
	{
		// Seconds since the server started; the host advances it each frame.
		public static float realtimeSinceStartup { get; set; }
	}

	public sealed class GameObject
	{
		private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

		public T AddComponent<T>() where T : MonoBehaviour, new()
		{
			T component = new T();
			_components.Add(component);
			Call(component, "Awake");
			return component;
		}

		// Calls the named method, private or public, on every component that has it, as the engine
		// calls a plugin's Awake and Update.
		public void SendMessage(string methodName)
		{
			foreach (MonoBehaviour component in _components)
			{
				Call(component, methodName);
			}
		}

		private static void Call(MonoBehaviour component, string methodName)
		{
			MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (method != null)
			{
				method.Invoke(component, null);
			}
		}
	}
}
