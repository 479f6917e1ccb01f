using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Billiards.Tests
{
	// Each test starts as a new start of the program would: an empty engine world, the game's statics as they
	// were before any test, the example's scene setup and a PlayerPrefs file of its own.
	public abstract class World : IDisposable
	{
		static Dictionary<FieldInfo, object> firstValues;
		protected readonly string prefsFile = Path.Combine(Path.GetTempPath(), "billiards-prefs-" + Guid.NewGuid().ToString("N") + ".txt");

		protected World()
		{
			PlayerPrefs.FilePath = prefsFile;
			EngineHost.Reset();
			EngineHost.Log.Clear();
			RestoreStatics();
			UnityEngine.Random.InitState(1);
			Example.Scenes.Install();
		}

		public virtual void Dispose()
		{
			EngineHost.Reset();
			File.Delete(prefsFile);
		}

		// Runs frames (web replies and the like arrive in real time) until the condition holds.
		protected static void Until(Func<bool> done, string what)
		{
			for (int i = 0; i < 4000; i++)
			{
				if (done()) {return;}
				EngineHost.Frame();
				Thread.Sleep(1);
			}
			Assert.True(done(), "timed out waiting for " + what);
		}

		// The game's static fields back to their first values: arrays copied, empty collections emptied.
		static void RestoreStatics()
		{
			bool first = firstValues == null;
			if (first) {firstValues = new Dictionary<FieldInfo, object>();}
			foreach (Type t in typeof(UINavigation).Assembly.GetTypes())
			{
				if (t.IsGenericTypeDefinition || t.Name.Contains("<")) {continue;}
				foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsLiteral) {continue;}
					if (first) {firstValues[f] = f.GetValue(null) is Array a ? a.Clone() : f.GetValue(null);}
					object v = firstValues[f];
					if (f.IsInitOnly) {if (v is IDictionary d && d.Count == 0) {d.Clear();} else if (v is ICollection c && c.Count == 0) {v.GetType().GetMethod("Clear")?.Invoke(v, null);}}
					else {f.SetValue(null, v is Array a ? a.Clone() : v);}
				}
			}
		}
	}
}
