/*
 * Contract for getting, saving and resetting typed settings; reload asks for fresh values.
 */
namespace VALTELIN.Common.Settings
{
	public interface ISettingsProvider
	{
		T GetSettings<T>(bool reload = false) where T : new();

		void SaveSettings<T>(T settings);

		T ResetToDefaults<T>() where T : new();
	}
}
