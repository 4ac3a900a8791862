/*
 * Plays an alarm sound while the injected alarm service reports that the alarm should sound. The
 * component subscribes to the service's alarm status stream on initialization and re-renders on
 * every notification. During rendering it reads SoundAlarm and AlarmSound, and it drops the
 * subscription on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class AudibleAlarms : ComponentBase, IDisposable
    {
        [Inject] public required AudibleAlarmService AlarmService { get; set; }

        IDisposable subscription;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (AlarmService.SoundAlarm)
            {
                builder.OpenElement(0, "audio");
                builder.AddAttribute(1, "class", "d-none");
                builder.AddAttribute(2, "autoplay");
                builder.AddAttribute(3, "controls");
                builder.AddAttribute(4, "loop");
                // A new random key on every render makes Blazor replace the audio element instead
                // of updating it, so a changed source is loaded and playback restarts.
                builder.SetKey(Guid.NewGuid());
                builder.OpenElement(5, "source");
                builder.AddAttribute(6, "src", AlarmService.AlarmSound);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        protected override void OnInitialized()
        {
            subscription = AlarmService.AlarmStatusObservable.Subscribe(AlarmService_OnAlarmSoundChanged);
        }

        private void AlarmService_OnAlarmSoundChanged(bool e)
        {
            InvokeAsync(() => StateHasChanged());
        }

        public void Dispose()
        {
            subscription?.Dispose();
        }
    }
}
