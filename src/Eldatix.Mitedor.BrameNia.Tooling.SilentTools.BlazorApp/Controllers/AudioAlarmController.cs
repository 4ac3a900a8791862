/*
 * Serves alarm sounds by name. A name the user has mapped to a custom file is streamed from the
 * "sounds" storage folder. Any other name falls back to an MP3 embedded in this assembly. The
 * controller only reads the user preferences and never changes them.
 */
using Microsoft.AspNetCore.Mvc;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using System.IO;
using System.Reflection;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AudioAlarmController : Controller
    {
        private IStoragePathProvider storagePathProvider;
        private ISettingsManager settingsManager;

        public AudioAlarmController(IStoragePathProvider storagePathProvider, ISettingsManager settingsManager)
        {
            this.storagePathProvider = storagePathProvider;
            this.settingsManager = settingsManager;
        }

        // GET: api/[controller]
        [HttpGet("{*soundFile}")]
        public IActionResult GetSoundFile(string soundFile)
        {
            // The key is the whole path after api/AudioAlarm. A key that is not mapped, or that
            // maps to a file that is missing, falls through to the embedded resource.
            if (settingsManager.GetSettings<UserPreferences>().AlarmSoundFiles.TryGetValue(soundFile, out var userSoundFile))
            {
                var userSoundFilePath = storagePathProvider.GetPathForFile(userSoundFile, "sounds");
                if (!string.IsNullOrEmpty(userSoundFilePath) && System.IO.File.Exists(userSoundFilePath))
                {
                    string contentType = null;
                    string ext = Path.GetExtension(userSoundFilePath);
                    if(ext == ".mp3")
                    {
                        contentType = "audio/mpeg";
                    }
                    else if(ext == ".wav")
                    {
                        contentType = "audio/wave";
                    }

                    // The extension check is case-sensitive, so a mapped ".MP3" file returns
                    // NotFound here rather than falling back to the embedded sound.
                    if (string.IsNullOrEmpty(contentType))
                    {
                        return NotFound();
                    }

                    return File(System.IO.File.OpenRead(userSoundFilePath), contentType);
                }
            }

            var assembly = GetType().Assembly;
            // For example, soundFile "load" looks up the resource "<assembly
            // name>.Sounds.load.mp3".
            var fileName = $"{assembly.GetName().Name}.Sounds.{soundFile}.mp3";

            var soundStream = assembly.GetManifestResourceStream(fileName);
            if (soundStream == null)
            {
                return NotFound();
            }

            return File(soundStream, "audio/mpeg");
        }
    }
}
