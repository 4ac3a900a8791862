/*
 * Stands in for the settings manager without any storage. Every getter builds a fresh default
 * instance, saving and removing do nothing, and the existence check always answers false.
 */
using System.Collections.Concurrent;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock
{
	public class MockSettingsManager : ISettingsManager
	{
		public T GetSettings<T>() where T : ISettingsContainer, new()
		{
			return new T();
		}

		public T GetSessionOnlySettings<T>() where T : ISettingsContainer, new()
		{
			return new T();
		}

		public T GetCombinedReadOnlySettings<T>() where T : ISettingsContainer, new()
		{
			return new T();
		}

		public void SaveSettings<T>(T value) where T : ISettingsContainer
		{
		}

		public void RemoveSettings<T>() where T : ISettingsContainer
		{
		}

		/// <summary>
		/// Always false, which fits the getters: nothing saved is ever kept.
		/// </summary>
		public bool CheckIfSettingsExist<T>() where T : ISettingsContainer
		{
			return false;
		}

		/// <summary>
		/// This dictionary really keeps values for the lifetime of the instance, unlike the typed
		/// settings.
		/// </summary>
		public ConcurrentDictionary<string, object> CustomSessionOnlySettings { get; } = new();
	}
}
