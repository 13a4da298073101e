/*
 * Code Contracts class for ISettingsStorage whose members add no conditions and return default
 * values.
 */
using System.Diagnostics.Contracts;

namespace VALTELIN.Common.Settings
{
    [ContractClassFor(typeof(ISettingsStorage))]
    abstract class SettingsStorageContract : ISettingsStorage
    {
        public void Save<T>(string key, T settings) { }

        public T Load<T>(string key) where T : new() { return default(T); }
    }
}
