/*
 * Contract for storing and loading a settings object of type T under a string key.
 */
namespace VALTELIN.Common.Settings
{
	public interface ISettingsStorage
	{
		void Save<T>(string key, T settings);
		T Load<T>(string key) where T : new();
	}
}
