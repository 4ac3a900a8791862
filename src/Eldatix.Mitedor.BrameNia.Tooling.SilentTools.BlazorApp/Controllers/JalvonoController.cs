/*
 * Serves a GET endpoint that returns averaged strain readings from the connected tool.
 * MeasureStrain clamps the sample count, requires a Ready tool with a Mivelin protocol client, and
 * picks the first strain-source sensor module. It then samples every channel at the same time
 * through GetSamplesAsync and returns each channel's mean as JSON. Each failed check returns a
 * plain-text message instead of an error status.
 */
using Microsoft.AspNetCore.Mvc;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class JalvonoController : Controller
    {
        private ICurrentToolService currentToolService;

        public JalvonoController(ICurrentToolService currentToolService)
        {
            this.currentToolService = currentToolService;
        }

        // GET: api/[controller]/[action]
        [HttpGet]
        public async Task<IActionResult> MeasureStrain(int? samples)
        {
            const int minSampleCount = 5;
            const int maxSampleCount = 100;
            // A missing count defaults to the minimum, and any value is clamped to 5..100; for
            // example, 3 becomes 5 and 250 becomes 100.
            var sampleCount = samples ?? minSampleCount;
            if (sampleCount < minSampleCount)
                sampleCount = minSampleCount;
            if (sampleCount > maxSampleCount)
                sampleCount = maxSampleCount;

            var curTool = currentToolService?.CurrentTool;
            // A null service or tool also gives a non-Ready result here, so it gets the same
            // plain-text reply.
            if (curTool?.State != ToolRepresentationState.Ready)
            {
                return Content("No connected tool, or tool is not Ready.");
            }

            var jalvonoTool = (currentToolService.CurrentTool as IRDToolRepresentation<JalvonoTool>)?.ConnectedTool;
            var jalvonoClient = (jalvonoTool as IRDMivelinProtocolTool)?.Client;
            if (jalvonoClient != null)
            {
                var strainSensor = jalvonoClient.ConnectedSensorModules.Values.Where(sm => sm.SpecificSensorModule is IStrainSource).First().SpecificSensorModule as IStrainSource;
                if (strainSensor == null)
                {
                    return Content("Found tool, but could not find strain sensor.  Really fishy business.");
                }

                var taskList = new List<Task<double[]>>();
                foreach (var channel in strainSensor.Channels)
                {
                    taskList.Add(GetSamplesAsync(channel, sampleCount));
                }

                // Each channel is read at the same time, and each task ends once its channel has
                // emitted sampleCount values.
                await Task.WhenAll(taskList);
                // All tasks have finished, so Result does not block; AdcValues holds one mean per
                // channel, in channel order.
                var values = new StrainValues { AdcValues = taskList.Select(t => t.Result.Average()) };
                return this.Json(values);
            }
            else
            {
                return Content("Connected tool is not using Jalvono electronics.");
            }
        }
        class StrainValues
        {
            public IEnumerable<double> AdcValues { get; set; }
        }

        protected static async Task<double[]> GetSamplesAsync(Common.Processing.ISingleDataSource<double> source, int sampleCount)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));
            ArgumentOutOfRangeException.ThrowIfLessThan(sampleCount, 1, nameof(sampleCount));

            // The source must also be an IObservable<double>. Take ends the sequence after
            // sampleCount values, and ToArray completes with them.
            return await ((IObservable<double>)source).Take(sampleCount).ToArray();
        }
    }
}
