/*
 * Represents one connected tool whose LED can follow the tool's angle. Initialization subscribes
 * to the tool's level-angle and angle-validity streams and starts streaming. While
 * IsColorChangingOnToolAngle is set, each angle sample is compared with the target in
 * _targetAngle: an invalid reading shows Error, a reading within one degree shows SuperGreen, and
 * otherwise LightGray or Blue depending on the side. Named colours pass through GetRgbColors,
 * intensity scaling and per-channel gamma correction, while the Super colours are sent raw.
 * Disconnecting stops the stream and sets a fixed colour, and DisconnectCleanup disposes the
 * subscriptions.
 */
using System.Threading;

using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Bobben;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.Bobben;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.Common.Processing;

using NuGet.Versioning;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.ToolCheck;
using Eldatix.Mitedor.BrameNia.ClientBackend.Settings;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Bobben
{
    public class BobbenRepresentation : ToolRepresentation<BobbenTool, ToolInformation>, IToolLevelSource, IToolCheckSource, ISetToolName
    {
        /// <summary>
        /// Per-channel ceilings applied after gamma correction: red may reach 255, green only 128
        /// and blue 168. A full-white request therefore sends (255, 128, 168).
        /// </summary>
        public static readonly int R_Max = 255;
        public static readonly int G_Max = 128;
        public static readonly int B_Max = 168;
        /// <summary>
        /// Default exponent for GetGammaCorrectedColor; since it is a mutable static, changing it
        /// affects every instance.
        /// </summary>
        public static double Gamma = 2.3;
        public static readonly (int Low, int High) BobbenLedValueRange = (Low: 0, High: 255);
        /// <summary>
        /// Target angle that OutputAngle_OnNext compares against; SaveTargetAngleAsync feeds it,
        /// and it is also exposed as IToolLevelSource.TargetAngle.
        /// </summary>
        private readonly DataSource<double> _targetAngle = new DataSource<double>();
        private IDisposable subscriptions;

        private bool _isColorChangingOnToolAngle;
        public bool IsColorChangingOnToolAngle { get => this._isColorChangingOnToolAngle;
            set
            {
                this._isColorChangingOnToolAngle=value;
                // Clearing the cached colour forces the next check to send even an unchanged
                // colour. The last angle is then replayed so the LED updates without waiting for a
                // new sample.
                this.currentColor = null;
                this.OutputAngle_OnNext(this.currentAngle);
            }
        }
        /// <summary>
        /// Last colour sent by CheckForCurrentAndSetColor; null means nothing is cached, so the
        /// next colour is always sent.
        /// </summary>
        private ColorName? currentColor;

        #region ISetToolName
        public override bool IsToolNameValid(string toolName)
        {
            if (string.IsNullOrEmpty(toolName))
            {
                return false;
            }

            // The name must begin with the prefix followed by one space. With prefix "P", "P 7" is
            // valid, while "P7" and an empty name are not.
            return toolName.StartsWith(this.ToolNamePrefix + " ");
        }

        #endregion

        #region IMeasurementSession

        public override async Task PostRecordingJobAsync(BrameNiaDataModel dataModel)
        {
           await dataModel.CreateAutoPointOfInterestsAsync();
        }

        #endregion

        protected override void DisconnectCleanup()
        {
            subscriptions?.Dispose();
        }

        protected override async Task<ToolRepresentationState> InitializeImplementationAsync(CancellationToken cancellationToken)
        {
            this.Features = new(1) { AppFeature.ToolSetupPage };
            // Subscribing before StartStreamAsync lets the handlers see the first samples. The
            // composite is stored only after the stream has started, for DisconnectCleanup to
            // dispose.
            CompositeDisposable subscriptions = new(
                ConnectedTool.Processing.ToolLevelAngle.OutputAngle.Subscribe(OutputAngle_OnNext),
                ConnectedTool.Processing.ToolLevelAngle.OutputAngleValid.Subscribe(OutputAngleValid_OnNext));

            await ConnectedTool.StartStreamAsync(cancellationToken);

            this.subscriptions = subscriptions;

            return ToolRepresentationState.Ready;
        }

        private bool isAngleValid;
        private double currentAngle;
        /// <summary>
        /// Records the angle first, even while colouring is off or no tool is connected, so the
        /// IsColorChangingOnToolAngle setter can replay the latest value.
        /// </summary>
        private async void OutputAngle_OnNext(double angle)
        {
            this.currentAngle = angle;
            if (!this.IsColorChangingOnToolAngle || this.ConnectedTool == null)
            {
                return;
            }

            // Validity is taken from the last OutputAngleValid sample. An invalid reading shows
            // Error, which GetRgbColors resolves to the Danger values.
            if (!isAngleValid)
            {
                CheckForCurrentAndSetColor(ColorName.Error);
                return;
            }

            var angleDiff = Math.Abs(angle - this._targetAngle.Output);

            // A one-degree dead band. With a target of 30, an angle of 30.8 gives a difference of
            // 0.8, so the LED shows SuperGreen, sent as raw full green.
            if (angleDiff <= 1)
            {
                CheckForCurrentAndSetColor(ColorName.SuperGreen);
            }
            else
            {
                var calculatedAngle = angle.Map(this._targetAngle.Output - 180, this._targetAngle.Output + 180, -180, 180);
                // Only the sign of the mapped value matters: below zero shows LightGray, above
                // zero shows Blue, and exactly zero leaves the LED as it is.
                if (calculatedAngle < 0)
                {
                    CheckForCurrentAndSetColor(ColorName.LightGray);
                }
                else if (calculatedAngle > 0)
                {
                    CheckForCurrentAndSetColor(ColorName.Blue);
                }
            }
        }

        /// <summary>
        /// Skips the send when the colour is unchanged, so a steady stream of angles does not
        /// repeat the same LED command. The cache is updated before the send is awaited.
        /// </summary>
        private async void CheckForCurrentAndSetColor(ColorName color)
        {
            if (currentColor != color)
            {
                currentColor = color;
                await SetLedColorAsync(color);
            }
        }

        /// <summary>
        /// Only stores the flag; a change in validity does not repaint the LED until the next angle
        /// sample.
        /// </summary>
        private async void OutputAngleValid_OnNext(bool validAngle)
        {
            isAngleValid = validAngle;
        }

        protected override async Task PreDisconnectAsync()
        {
            if (this.ConnectedTool != null)
            {
                // The stream is stopped before the colour command, and the colour values are
                // written raw, without gamma correction.
                await this.ConnectedTool.StopStreamAsync();
                await this.ConnectedTool.SetColorAsync(0, 6, 2); // Change back to default when disconnecting (if possible).
            }
        }

        /// <summary>
        /// Only stream-connectable devices can build a tool; any other device yields null.
        /// </summary>
        protected internal override BobbenTool CreateTool()
        {
            if (this.Device is IStreamConnectableDevice streamConnectableDevice)
            {
                return new BobbenTool(streamConnectableDevice.InputStream, streamConnectableDevice.OutputStream);
            }
            return null;
        }

        /// <summary>
        /// Stores the new target only; the LED reflects it from the next angle sample on.
        /// </summary>
        public async Task SaveTargetAngleAsync(double targetAngle)
        {
            this._targetAngle.AddData(targetAngle);
        }

        #region IToolLevelSource
        /// <summary>
        /// These read through ConnectedTool on every access, so they need a connected tool.
        /// </summary>
        ISingleDataSource<double> IToolLevelSource.Angle => this.ConnectedTool.Processing.ToolLevelAngle.OutputAngle;
        ISingleDataSource<bool> IToolLevelSource.AngleValid => this.ConnectedTool.Processing.ToolLevelAngle.OutputAngleValid;

        ISingleDataSource<double> IToolLevelSource.TargetAngle => this._targetAngle;

        #endregion

        #region IToolCheckSource
        /// <summary>
        /// The cast throws when the tool is not an IRDMivelinProtocolTool, while `as` yields null
        /// when the root sensor module lacks the interface.
        /// </summary>
        IAccelerometerSource IToolCheckSource.AccelerometerSource => ((Tooling.IRDMivelinProtocolTool)this.ConnectedTool).Client.GetRootSensorModule().SpecificSensorModule as IAccelerometerSource;

        ITemperatureSource IToolCheckSource.TemperatureSource => ((Tooling.IRDMivelinProtocolTool)this.ConnectedTool).Client.GetRootSensorModule().SpecificSensorModule as ITemperatureSource;

        int IToolCheckSource.AccelerometerSensorIndex => 0;

        int IToolCheckSource.TemperatureSensorIndex => 1;
        #endregion

        List<string> ISetToolName.DeviceNameFilters => this.Backend.DeviceNameFilters;

        /// <summary>
        /// Every name length passes, and maxLength is reported as 0.
        /// </summary>
        bool ISetToolName.IsToolNameLengthValid(string toolName, out int maxLength)
        {
            maxLength = 0;
            return true;
        }

        /// <summary>
        /// No character is ever reported as invalid, so invalid is always empty.
        /// </summary>
        bool ISetToolName.IsInvalidCharInToolName(string toolName, out string invalid)
        {
            invalid = string.Empty;
            return false;
        }

        /// <summary>
        /// Set 'SuperRed' etc. (standard colors) and 'Gold' etc (custom colors) are also accepted. 
        /// <para>
        /// Set LED color: Decides the percentage of color intensity of the light. Setting to 1 will always result in the brightest allowed color.
        /// </para>
        /// </summary>
        /// <param name="color"> Set 'SuperRed' etc. (standard colors) and 'Gold' etc (custom colors) are also accepted.</param>
        /// <param name="a"> Intensity (<0-1> where 0 is completely off and 1 is completely matching color)</param>
        public async Task SetLedColorAsync(ColorName color, double a =1) 
        {
            a.SetBetween(0, 1);
           
                // Colours at or after SuperRed in the enum take the raw path. There, only
                // SuperRed, SuperGreen and SuperBlue send anything: one channel at 255, skipping
                // intensity and gamma. Any other such colour sends nothing.
                if (color >= ColorName.SuperRed)
                {
                    switch (color) 
                    {
                            default:
                                break;
                            case ColorName.SuperRed:
                                this.SetDirectLedRGBColorAsync(Convert.ToByte(BobbenLedValueRange.High), 0, 0);
                                break;
                            case ColorName.SuperGreen:
                                this.SetDirectLedRGBColorAsync(0, Convert.ToByte(BobbenLedValueRange.High), 0);
                                break;
                            case ColorName.SuperBlue:
                                this.SetDirectLedRGBColorAsync(0, 0, Convert.ToByte(BobbenLedValueRange.High));
                                break;
                    }
                }
                else
                {
                    (byte Red, byte Green, byte Blue) rgb = GetRgbColors(color);
                    // Each channel is passed to Map with the ranges 0–255 and 0–255·a, then
                    // gamma-corrected by SetLedRGBColorAsync.
                    await this.SetLedRGBColorAsync(Convert.ToByte(((double)rgb.Red).Map(0, 255, 0, 255 * a)), Convert.ToByte(((double)rgb.Green).Map(0, 255, 0, 255 * a)), Convert.ToByte(((double)rgb.Blue).Map(0, 255, 0, 255 * a)));
                }
        }

        /// <summary>
        /// Public entry point for arbitrary colours: each channel is gamma-corrected against its
        /// own ceiling. Does nothing when no tool is connected.
        /// </summary>
        public async Task SetLedRGBColorAsync(byte r, byte g, byte b)
        {
            if (this.ConnectedTool != null)
            {
                await this.ConnectedTool.SetColorAsync(GetGammaCorrectedColor(r, R_Max), GetGammaCorrectedColor(g, G_Max), GetGammaCorrectedColor(b, B_Max));
            }
        }

        /// <summary>
        /// Sends the bytes unchanged, bypassing gamma correction and the channel ceilings. Does
        /// nothing when no tool is connected.
        /// </summary>
        private async Task SetDirectLedRGBColorAsync(byte r, byte g, byte b)
        {
            if (this.ConnectedTool != null)
            {
                await this.ConnectedTool.SetColorAsync(r, g, b);
            }
        }


        /// <summary>
        /// Fixed lookup of named colours. Primary and Error reuse the Greenish and Danger entries,
        /// and any name not listed, including the Super colours, gives (0, 0, 0). Black is (1, 1,
        /// 1), which gamma correction rounds down to 0 on every channel.
        /// </summary>
        public static (byte R, byte G, byte B) GetRgbColors(ColorName color)
        {
            return color switch
            {
                ColorName.Gold => ((byte)164, (byte)124, (byte)68),
                ColorName.OrganicGold => ((byte)160, (byte)140, (byte)100),
                ColorName.Ocean => ((byte)48, (byte)206, (byte)191),
                ColorName.BrightYellow => ((byte)255, (byte)250, (byte)85),
                ColorName.Yellow => ((byte)255, (byte)255, (byte)0),
                ColorName.Primary => GetRgbColors(ColorName.Greenish),
                ColorName.Secondary => ((byte)157, (byte)157, (byte)157),
                ColorName.Danger => ((byte)235, (byte)13, (byte)13),
                ColorName.Warning => ((byte)255, (byte)130, (byte)10),
                ColorName.Error => GetRgbColors(ColorName.Danger),
                ColorName.Success => ((byte)13, (byte)235, (byte)13),
                ColorName.Info => ((byte)33, (byte)150, (byte)243),
                ColorName.Gray => ((byte)111, (byte)111, (byte)111),
                ColorName.VibrantOrange => ((byte)245, (byte)75, (byte)0),
                ColorName.Green => ((byte)0, (byte)255, (byte)0),
                ColorName.Indigo => ((byte)102, (byte)16, (byte)242),
                ColorName.Purple => ((byte)121, (byte)134, (byte)203),
                ColorName.Teal => ((byte)48, (byte)206, (byte)191),
                ColorName.Fukishia => ((byte)233, (byte)30, (byte)99),
                ColorName.BluDaBuDi => ((byte)33, (byte)150, (byte)243),
                ColorName.Purpleish => ((byte)121, (byte)134, (byte)203),
                ColorName.Greenish => ((byte)0, (byte)169, (byte)80),
                ColorName.NotConnected => ((byte)0, (byte)98, (byte)50),
                ColorName.FrostyLichens => ((byte)139, (byte)195, (byte)74),
                ColorName.Pink => ((byte)233, (byte)30, (byte)99),
                ColorName.White => ((byte)255, (byte)255, (byte)255),
                ColorName.LightGray => ((byte)165, (byte)165, (byte)165),
                ColorName.Light => ((byte)210, (byte)210, (byte)210),
                ColorName.Red => ((byte)255, (byte)0, (byte)0),
                ColorName.Blue => ((byte)0, (byte)0, (byte)255),
                ColorName.Magenta => ((byte)255, (byte)0, (byte)255),
                ColorName.Cyan => ((byte)0, (byte)255, (byte)255),
                ColorName.Black => ((byte)1, (byte)1, (byte)1),
                _ => ((byte)0, (byte)0, (byte)0)
            };
        }

        /// <summary>
        /// Primary resolves to Greenish (0, 169, 80), which the tool receives as (0, 50, 12) after
        /// gamma correction.
        /// </summary>
        public async Task SetToPrimaryColor()
        {
            await this.SetLedColorAsync(ColorName.Primary, 1);
        }
        /// <summary>
        /// Normalises the value to 0–1, raises it to the gamma exponent and scales it by the
        /// channel ceiling; Convert.ToByte rounds to the nearest integer. For example, Gold (164,
        /// 124, 68) with ceilings 255, 128 and 168 becomes 0.362·255 ≈ 92, 0.190·128 ≈ 24 and
        /// 0.048·168 ≈ 8.
        /// </summary>
        private byte GetGammaCorrectedColor(double color,   int? maxColorValueOutput = null,  double? gamma = null)
        {
            var colorFraction = color / 255.0;

            var value = Math.Pow(colorFraction, gamma ?? Gamma);

            return Convert.ToByte(value * maxColorValueOutput ?? BobbenLedValueRange.High);
        }
    }
}
