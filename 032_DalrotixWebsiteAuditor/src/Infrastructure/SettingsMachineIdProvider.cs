using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.Configuration;

namespace Dalrotix.WebsiteAuditor.Infrastructure
{
	/// <summary>
	/// Reads the persisted machine id from <see cref="SettingsHelper" />, returning an empty string when none is set.
	/// </summary>
	public sealed class SettingsMachineIdProvider : IMachineIdProvider
	{
		private readonly SettingsHelper _settingsHelper;

		public SettingsMachineIdProvider(SettingsHelper settingsHelper)
		{
			ArgumentNullException.ThrowIfNull(settingsHelper);

			this._settingsHelper = settingsHelper;
		}

		public string GetMachineId() => this._settingsHelper.Settings.MachineId ?? string.Empty;
	}
}
