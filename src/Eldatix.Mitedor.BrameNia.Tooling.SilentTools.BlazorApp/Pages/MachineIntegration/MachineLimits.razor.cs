/*
 * Backs a page where four machine limits (load, deflection, vibration and temperature) are viewed
 * and edited, each with its own on/off switch. When parameters are set, it copies the current
 * values from ToolsMachineSettings into fields and subscribes to each value's change source, so
 * later setting changes update the fields. Each value setter writes the settings, saves them, and
 * then pushes the value to a macro variable through the first external service client that reports
 * Connected. The enable setters only save.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration;

public partial class MachineLimits : SubscribingComponent
{
	[Inject] private ISettingsManager SettingsManager { get; set; }

	private double LoadLimit;
	/// <summary>
	/// The load, deflection and vibration ranges are fixed here. The temperature range is read from
	/// the settings instead.
	/// </summary>
	private readonly double LoadLimitMaximum = 1;
	private readonly double LoadLimitMinimum = 0.03;
	private bool IsLoadLimitEnabled;

	private double DeflectionLimit;
	private readonly double DeflectionLimitMaximum = 5;
	private readonly double DeflectionLimitMinimum = 0.01;
	private bool IsDeflectionLimitEnabled;

	private double VibrationLimit;
	private readonly double VibrationLimitMaximum = 1;
	private readonly double VibrationLimitMinimum = 0.01;
	private bool IsVibrationLimitEnabled;

	private bool IsTemperatureLimitEnabled;

	private double TemperatureLimit;
	private double TemperatureLimitMaximum;
	private double TemperatureLimitMinimum;


	private ToolsMachineSettings Settings { get; set; }

	[Inject]
	private IExternalConnectivity ExternalConnectivity { get; set; }


	private SetLimit TemperatureTile { get; set; }
	private SetLimit VibrationTile { get; set; }
	private SetLimit LoadTile { get; set; }
	private SetLimit DeflectionTile { get; set; }

	protected override void OnParametersSet()
	{
		base.OnParametersSet();
		// Settings is null when SettingsManager is absent or returns null. Every setter checks for
		// null, skips the save, and still tries the external update where it has one.
		Settings = SettingsManager?.GetSettings<ToolsMachineSettings>();
		if (Settings != null)
		{
			LoadLimit = Settings.LoadLimitHigh;
			IsLoadLimitEnabled = Settings.IsLoadLimitEnabled;

			DeflectionLimit = Settings.DeflectionLimitHigh;
			IsDeflectionLimitEnabled = Settings.IsDeflectionLimitEnabled;

			VibrationLimit = Settings.VibrationLimit;
			IsVibrationLimitEnabled = Settings.IsVibrationLimitEnabled;

			IsTemperatureLimitEnabled = Settings.IsTemperatureLimitEnabled;
			TemperatureLimit = Settings.TemperatureLimitHigh;
			TemperatureLimitMaximum = Settings.TemperatureLimitMaximum;
			TemperatureLimitMinimum = Settings.TemperatureLimitMinimum;

			// Each subscription is tied to CancelSubscriptionToken and writes its value into the
			// matching field through SetValue. The two temperature range bounds get no
			// subscription, so they keep the values read here.
			Settings.LoadLimitHighSource.Subscribe(l => SetValue(ref LoadLimit, l), CancelSubscriptionToken);
			Settings.IsLoadLimitEnabledSource.Subscribe(b => SetValue(ref IsLoadLimitEnabled, b), CancelSubscriptionToken);

			Settings.DeflectionLimitHighSource.Subscribe(l => SetValue(ref DeflectionLimit, l), CancelSubscriptionToken);
			Settings.IsDeflectionLimitEnabledSource.Subscribe(b => SetValue(ref IsDeflectionLimitEnabled, b), CancelSubscriptionToken);

			Settings.VibrationLimitSource.Subscribe(l => SetValue(ref VibrationLimit, l), CancelSubscriptionToken);
			Settings.IsVibrationLimitEnabledSource.Subscribe(b => SetValue(ref IsVibrationLimitEnabled, b), CancelSubscriptionToken);

			Settings.TemperatureLimitHighSource.Subscribe(l => SetValue(ref TemperatureLimit, l), CancelSubscriptionToken);
			Settings.IsTemperatureLimitEnabledSource.Subscribe(b => SetValue(ref IsTemperatureLimitEnabled, b), CancelSubscriptionToken);

		}
	}

	private async void SetLoadLimit(double loadLimit)
	{
		if (Settings != null)
		{
			Settings.LoadLimitHigh = loadLimit;
			SettingsManager?.SaveSettings(Settings);
		}
		// If ExternalConnectivity is null or no client of this type is Connected, apiClient is
		// null and only the local save happens. Only the first connected client receives the
		// value.
		var apiClient = ExternalConnectivity?.ExternalServices.OfType<MazakApiAdapterClient>().FirstOrDefault(apiClient => apiClient.ConnectionStatus == ExternalServiceStatus.Connected);
		if (apiClient != null)
		{
			await apiClient.UpdateLoadLimitToMacroVariableAsync(loadLimit);
		}
	}
	private async void SetDeflectionLimit(double deflectionLimit)
	{
		if (Settings != null)
		{
			// Deflection is stored in millimetres. For example, an entry of 0.1 inch is stored as
			// 2.54. A unit matched by neither case leaves DeflectionLimitHigh unchanged but still
			// saves.
			switch (UnitHelper.CurrentLengthUnit)
			{
				case LengthUnit.mm:
					Settings.DeflectionLimitHigh = deflectionLimit;
					break;
				case LengthUnit.inch:
					Settings.DeflectionLimitHigh = 25.4 * deflectionLimit;
					break;
			}
			SettingsManager?.SaveSettings(Settings);
		}
		var apiClient = ExternalConnectivity?.ExternalServices.OfType<MazakApiAdapterClient>().FirstOrDefault(apiClient => apiClient.ConnectionStatus == ExternalServiceStatus.Connected);
		if (apiClient != null)
		{
			// The value is sent as entered, without the unit conversion applied to the stored
			// value.
			await apiClient.UpdateDeflectionLimitToMacroVariableAsync(deflectionLimit);
		}
	}
	private async void SetVibrationLimit(double vibrationLimit)
	{
		if (Settings != null)
		{
			Settings.VibrationLimit = vibrationLimit;
			SettingsManager?.SaveSettings(Settings);
		}
		var apiClient = ExternalConnectivity?.ExternalServices.OfType<MazakApiAdapterClient>().FirstOrDefault(apiClient => apiClient.ConnectionStatus == ExternalServiceStatus.Connected);
		if (apiClient != null)
		{
			await apiClient.UpdateVibrationLimitToMacroVariableAsync(vibrationLimit);
		}
	}
	private void SetIsLoadLimitEnabled(bool isLoadLimitEnabled)
	{
		if (Settings != null)
		{
			Settings.IsLoadLimitEnabled = isLoadLimitEnabled;
			SettingsManager?.SaveSettings(Settings);
		}
	}
	private void SetIsVibrationLimitEnabled(bool isVibrationLimitEnabled)
	{
		if (Settings != null)
		{
			Settings.IsVibrationLimitEnabled = isVibrationLimitEnabled;
			SettingsManager?.SaveSettings(Settings);
		}
	}
	private void SetIsDeflectionLimitEnabled(bool isDeflectionLimitEnabled)
	{
		if (Settings != null)
		{
			Settings.IsDeflectionLimitEnabled = isDeflectionLimitEnabled;
			SettingsManager?.SaveSettings(Settings);
		}
	}

	/// <summary>
	/// Follows the same path as SetLoadLimit, but the stored value is first passed through
	/// UnitHelper.EnsureCelsius.
	/// </summary>
	private async void SetTemperatureLimit(double temperatureLimit)
	{
		if (Settings != null)
		{
			Settings.TemperatureLimitHigh = UnitHelper.EnsureCelsius(temperatureLimit);
			SettingsManager?.SaveSettings(Settings);
		}
		var apiClient = ExternalConnectivity?.ExternalServices.OfType<MazakApiAdapterClient>().FirstOrDefault(apiClient => apiClient.ConnectionStatus == ExternalServiceStatus.Connected);
		if (apiClient != null)
		{
			// The machine receives the temperature as entered, not the converted value that was
			// stored.
			await apiClient.UpdateTemperatureLimitToMacroVariableAsync(temperatureLimit);
		}
	}
	/// <summary>
	/// The parameter name refers to vibration, but this method sets only the temperature enable
	/// flag.
	/// </summary>
	private void SetIsTemperatureLimitEnabled(bool isVibrationLimitEnabled)
	{
		if (Settings != null)
		{
			Settings.IsTemperatureLimitEnabled = isVibrationLimitEnabled;
			SettingsManager?.SaveSettings(Settings);
		}
	}
}
