using System;
using System.IO;
using UnityEngine;

namespace Billiards.Tests
{
	// Each test starts from an empty engine world, with the example's scene setup and a PlayerPrefs file of its own.
	public abstract class World : IDisposable
	{
		protected readonly string prefsFile = Path.Combine(Path.GetTempPath(), "billiards-prefs-" + Guid.NewGuid().ToString("N") + ".txt");

		protected World()
		{
			PlayerPrefs.FilePath = prefsFile;
			EngineHost.Reset();
			Example.Scenes.Install();
		}

		public virtual void Dispose()
		{
			EngineHost.Reset();
			File.Delete(prefsFile);
		}
	}
}
