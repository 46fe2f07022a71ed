// Stand-in for UnityEngine's static services: Input and KeyCode (keys typed on the console),
// Time, Debug (log to stderr), Application.Quit, Random.onUnitSphere and ForceMode.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
	// Values are the keys' characters, as in the engine.
	public enum KeyCode { None = 0, Space = 32, D = 100 }

	public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

	public static class Input
	{
		static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
		static HashSet<KeyCode> down = new HashSet<KeyCode>();
		static Thread reader;

		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

		// Presses a key: GetKeyDown answers true for it during the next frame.
		public static void Press(KeyCode key)
		{
			lock (pending) pending.Add(key);
		}

		static void Type(char c)
		{
			KeyCode k = (KeyCode)char.ToLowerInvariant(c);
			if (Enum.IsDefined(typeof(KeyCode), k)) Press(k);
		}

		// Keys typed on the console, without blocking: read directly from a terminal, or by a
		// background reader when stdin is redirected and has data.
		internal static void ReadConsole()
		{
			if (!Console.IsInputRedirected)
			{
				while (Console.KeyAvailable) Type(Console.ReadKey(true).KeyChar);
			}
			else if (reader == null)
			{
				reader = new Thread(() =>
				{
					int c;
					while ((c = Console.In.Read()) >= 0) Type((char)c);
				}) { IsBackground = true };
				reader.Start();
			}
		}

		internal static void NewFrame()
		{
			lock (pending)
			{
				down = new HashSet<KeyCode>(pending);
				pending.Clear();
			}
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float fixedDeltaTime = 0.02f;
		public static float time { get; internal set; }
	}

	public static class Debug
	{
		public static void LogWarning(object message) { Console.Error.WriteLine("warning: " + message); }
		public static void LogError(object message) { Console.Error.WriteLine("error: " + message); }
	}

	public static class Application
	{
		internal static bool quitting;
		// Ends the player loop after the current frame.
		public static void Quit() { quitting = true; }
	}

	public static class Random
	{
		static readonly System.Random random = new System.Random();

		public static Vector3 onUnitSphere
		{
			get
			{
				Vector3 v;
				do v = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1);
				while (v.sqrMagnitude > 1 || v.sqrMagnitude < 1e-4f);
				return v.normalized;
			}
		}
	}
}
