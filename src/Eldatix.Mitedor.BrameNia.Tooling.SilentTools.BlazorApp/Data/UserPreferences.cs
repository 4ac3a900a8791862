/*
 * Holds the user's persisted settings, each with its default value, stored as a LiteDB document.
 * Window geometry, alarms, units and graph tuning live here. When the settings container is
 * notified of an update, OnUpdated pushes a signal to every current subscriber of
 * UpdatedObservable.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;

using Microsoft.AspNetCore.Components.Authorization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using LiteDB;
using System.Collections.Generic;
using System;
using System.Reactive.Subjects;
using System.Reactive;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
	public class UserPreferences : ISettingsContainer
	{
		public string Language { get; set; } = string.Empty;

        public LengthUnit LengthUnit { get; set; }

        public TemperatureUnit TemperatureUnit { get; set; }

        public bool IsAuditoryAlarmsActive { get; set; }

        public bool IsAuditoryAlarmForLoadActive { get; set; } = true;

        public bool IsAuditoryAlarmForTemperatureActive { get; set; } = true;

        public int AuditoryAlarmVolume { get; set; } = 75;

        /// <summary>
        /// AudioAlarmController looks up a sound name in this dictionary. The value is a file name
        /// resolved under the "sounds" storage folder.
        /// </summary>
        public Dictionary<string, string> AlarmSoundFiles { get; set; } = new Dictionary<string, string>();

        public bool IsLegacyToolSetupGraphSelected { get; set; } = true;

        public double ToolSetupTargetAngle { get; set; }

        /// <summary>
        /// More zoom is required for high-res monitors
        /// </summary>
        public double WebviewZoomFactor { get; set; } = 1;

        public double WindowHeight { get; set; } = 800;

        public double WindowWidth { get; set; } = 1280;

        public double WindowTop { get; set; } = 50;

        public double WindowLeft { get; set; } = 50;

        public bool IsWindowMaximized { get; set; } = true;

        public bool IsWindowFullScreen { get; set; } = true;

        public bool IsShowingStatusInStatusbar { get; set; }

        public bool IsFtdiQuestionRemoved { get; set; }

        public int VibrationGraphMinMillisecondsBetweenFrames { get; set; } = 31;

        public int VibrationGraphRunningAverageSampleCount { get; set; } = 30;

        public int VibrationGraphMinYDomainValue { get; set; } = 65;

        public int VibrationHistoryGraphMinMillisecondsBetweenFrames { get; set; } = 60;

        public int VibrationHistoryGraphRunningAverageSampleCount { get; set; } = 30;

        public int VibrationHistoryGraphMaxYDomainValue { get; set; } = 65;

        public GraphScale VibrationGraphScale { get; set; } = GraphScale.Logarithmic;

        public int VibrationGraphScaleFactor { get; set; } = 2;
		/// <summary>
		/// LiteDB document identifier for this settings record.
		/// </summary>
		public ObjectId Id { get; set; }

		/// <summary>
		/// Implemented explicitly and excluded from storage, so it is reachable only through
		/// ISettingsContainer and never saved.
		/// </summary>
		[BsonIgnore]
		bool ISettingsContainer.IsPersistent { get; set; }
        public bool IsLiveDataHandlerActivatedOnRefreshWatcher { get; set; }
        public PerformanceLevel? GraphicsPerformance { get; set; }

		[BsonIgnore]
		public IObservable<Unit> UpdatedObservable => updatedObservable;
		private readonly Subject<Unit> updatedObservable = new();

		/// <summary>
		/// Explicit interface member, so only code holding an ISettingsContainer reference can
		/// raise the update signal.
		/// </summary>
		void ISettingsContainer.OnUpdated()
			=> updatedObservable.OnNext(Unit.Default);
    }
}
