/*
 * Renders and edits an MQTT client configuration form in Blazor by building the render tree by
 * hand rather than from markup. Each input binds to a property of the inherited Settings model
 * through Value, ValueChanged and ValueExpression, and a ValidationMessage bound to the same
 * expression shows that field's errors. The machine channel dictionary is created on
 * initialization if missing; new channels take the key one above the current highest, and only the
 * highest key is ever removed. The receive data stream table appears only while
 * Settings.ReceiveDataStreamConfig is set, and deleting it clears that property so the next render
 * drops the section.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

/// <summary>
/// Specializes the generic service configuration page for the MQTT client type and its
/// MqttClientConfigModel; Settings and EditContext, used throughout, come from that base class.
/// </summary>
public class MqttClientConfiguration : GenericServiceConfig<ClientBackend.ExternalConnectivity.Mqtt.MqttClient, MqttClientConfigModel>
{
    /// <summary>
    /// Runs the base initialization first, then makes sure a channel dictionary exists so
    /// MaxMachineChannelIndex, AddMachineChannel and RemoveMachineChannel can read Count and Keys
    /// without a null check.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // ??= assigns only when MachineChannels is null; an existing dictionary, even an empty
        // one, is left as it is. The default holds a single channel under key 1, the lowest index
        // the other channel methods assume.
        Settings.MachineChannels ??= new Dictionary<int, MachineChannelConfiguration>
        {
            {1, new MachineChannelConfiguration(1) }
        };
    }

    /// <summary>
    /// Handler for the remove-axes button at the end of the render tree. Setting the config to null
    /// makes the null check in BuildRenderTree skip the whole axis table on the next render.
    /// </summary>
    private void DeleteReceiveDataStreamSettings()
    {
        Settings.ReceiveDataStreamConfig = null;
        // Tells the edit context, if one exists, that this field changed so it can mark the form
        // modified and rerun field validation; with no EditContext the null-conditional skips the
        // call.
        EditContext?.NotifyFieldChanged(new FieldIdentifier(Settings, nameof(Settings.ReceiveDataStreamConfig)));
    }

    /// <summary>
    /// Returns the highest channel key, or 1 when the dictionary is empty. For keys {1, 2, 4} it
    /// returns 4; for an empty dictionary it returns 1, so AddMachineChannel would then create key
    /// 2, not 1. The add and remove handlers use it, and so does the render loop when deciding
    /// which row gets a delete button.
    /// </summary>
    private int MaxMachineChannelIndex()
    {
        var maxIndex = 1; //We shall always have at least one index

        if (Settings.MachineChannels.Count > 0)
            maxIndex = Settings.MachineChannels.Keys.Max();

        return maxIndex;
    }

    /// <summary>
    /// Appends a channel whose key is one above the current highest. Example: keys {1, 2} give max
    /// 2, newIndex becomes 3, and MachineChannelConfiguration(3) is stored under key 3.
    /// </summary>
    private void AddMachineChannel()
    {
        var newIndex = MaxMachineChannelIndex();
        newIndex++;

        // The change notification is raised before the dictionary is modified; both happen in the
        // same click handler, so the rerender that follows already sees the new entry.
        EditContext?.NotifyFieldChanged(new FieldIdentifier(Settings, nameof(Settings.MachineChannels)));
        // TryAdd cannot collide here because newIndex is greater than every existing key; it
        // returns false without adding only if the key already exists.
        Settings.MachineChannels.TryAdd(newIndex, new MachineChannelConfiguration(newIndex));
    }

    /// <summary>
    /// Removes the channel with the highest key, mirroring AddMachineChannel, which always adds at
    /// the top end.
    /// </summary>
    private void RemoveMachineChannel()
    {
        // Keeps at least one channel: with one or zero entries the handler returns without
        // notifying or removing anything.
        if (Settings.MachineChannels.Count <= 1)
            return;
        
        EditContext?.NotifyFieldChanged(new FieldIdentifier(Settings, nameof(Settings.MachineChannels)));

        // Example: keys {1, 2, 3} give max 3, so channel 3 is removed and {1, 2} remain.
        var maxIndex = MaxMachineChannelIndex();
        Settings.MachineChannels.Remove(maxIndex);
    }

    /// <summary>
    /// Maps each stream type that has a fixed unit to its unit text, with linear speed and feed
    /// rate sharing "mm/min". Any other value falls to the default arm and yields null, which the
    /// axis table treats as a free-text unit and renders as an editable input instead of a
    /// read-only one.
    /// </summary>
    private string? GetUnit(ReceiveDataStreamType mode)
    {
        return mode switch
        {
            ReceiveDataStreamType.MachineLinearPosition => "mm",
            ReceiveDataStreamType.MachineLinearSpeed or ReceiveDataStreamType.MachineFeedRate => "mm/min",
            ReceiveDataStreamType.MachineRotaryPosition => "°",
            ReceiveDataStreamType.MachineRotarySpeed => "rpm",
            ReceiveDataStreamType.MachineLoad => "%",
            ReceiveDataStreamType.MachinePower => "N",
            _ => default
        };
    }

    /// <summary>
    /// Builds the form directly on the RenderTreeBuilder. The integer passed to each call is a
    /// sequence number that Blazor's diffing uses to match frames between renders, so each must
    /// stay tied to its position in this code; inside loops the same numbers repeat on every
    /// iteration. Every Open call must be matched by its Close in nesting order, or the tree is
    /// malformed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outermost container; it is closed by the final CloseElement at the end of the method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mqtt-client-setup-grid");

        // The first column holds the connection fields: base address, port, user name, password,
        // base topic, data format and the serial-number toggle.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "gcs-1 grs-1 gre-7");

        builder.AddMarkupContent(4, "<label for=\"baseAddress\" class=\"form-label text-muted \">Base address</label>\n            ");
        // Each input follows the same pattern: Value pushes the current model value in,
        // ValueChanged writes the user's edit back into Settings, and ValueExpression names the
        // model field so the input can report to the edit context and read its validation state.
        builder.OpenComponent<InputText>(5);
        builder.AddAttribute(6, "id", "baseAddress");
        builder.AddAttribute(7, "class", "form-control");
        builder.AddAttribute(8, "Value", Settings.BaseAddress);
        builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => Settings.BaseAddress = value));
        builder.AddAttribute(10, "ValueExpression", (Expression<Func<string?>>)(() => Settings.BaseAddress));
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n            ");
        // The For expression must point at the same property as the input's ValueExpression so the
        // message shows the errors recorded for that field.
        builder.OpenComponent<ValidationMessage<string?>>(12);
        builder.AddAttribute(13, "For", (Expression<Func<string?>>)(() => Settings.BaseAddress));
        builder.AddAttribute(14, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n\n            ");

        builder.AddMarkupContent(16, "<label for=\"port\" class=\"form-label text-muted \">Port</label>\n            ");
        // A nullable int lets the field stay empty; while Port is null the browser shows the
        // placeholder 1883 instead of a number.
        builder.OpenComponent<InputNumber<int?>>(17);
        builder.AddAttribute(18, "id", "port");
        builder.AddAttribute(19, "class", "form-control");
        builder.AddAttribute(20, "placeholder", "1883");
        builder.AddAttribute(21, "Value", Settings.Port);
        builder.AddAttribute(22, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => Settings.Port = value));
        builder.AddAttribute(23, "ValueExpression", (Expression<Func<int?>>)(() => Settings.Port));
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n            ");
        builder.OpenComponent<ValidationMessage<int?>>(25);
        builder.AddAttribute(26, "For", (Expression<Func<int?>>)(() => Settings.Port));
        builder.AddAttribute(27, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\n\n            ");

        builder.AddMarkupContent(29, "<label for=\"username\" class=\"form-label text-muted \">User name</label>\n            ");
        builder.OpenComponent<InputText>(30);
        builder.AddAttribute(31, "id", "username");
        builder.AddAttribute(32, "class", "form-control");
        builder.AddAttribute(33, "Value", Settings.Username);
        builder.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => Settings.Username = value));
        builder.AddAttribute(35, "ValueExpression", (Expression<Func<string?>>)(() => Settings.Username));
        builder.CloseComponent();
        builder.AddMarkupContent(36, "\n            ");
        builder.OpenComponent<ValidationMessage<string?>>(37);
        builder.AddAttribute(38, "For", (Expression<Func<string?>>)(() => Settings.Username));
        builder.AddAttribute(39, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\n\n            ");

        builder.AddMarkupContent(41, "<label for=\"password\" class=\"form-label text-muted \">Password</label>\n            ");
        builder.OpenComponent<InputText>(42);
        builder.AddAttribute(43, "id", "password");
        builder.AddAttribute(44, "class", "form-control");
        // type=password makes the browser mask the typed text; the value still travels through the
        // same two-way binding as the other fields.
        builder.AddAttribute(45, "type", "password");
        builder.AddAttribute(46, "Value", Settings.Password);
        builder.AddAttribute(47, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => Settings.Password = value));
        builder.AddAttribute(48, "ValueExpression", (Expression<Func<string?>>)(() => Settings.Password));
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\n            ");
        builder.OpenComponent<ValidationMessage<string?>>(50);
        builder.AddAttribute(51, "For", (Expression<Func<string?>>)(() => Settings.Password));
        builder.AddAttribute(52, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.AddMarkupContent(53, "\n\n            ");

        builder.AddMarkupContent(54, "<label for=\"baseTopic\" class=\"form-label text-muted \">Base topic</label>\n            ");
        builder.OpenComponent<InputText>(55);
        builder.AddAttribute(56, "id", "baseTopic");
        builder.AddAttribute(57, "class", "form-control");
        builder.AddAttribute(58, "Value", Settings.BaseTopic);
        builder.AddAttribute(59, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => Settings.BaseTopic = value));
        builder.AddAttribute(60, "ValueExpression", (Expression<Func<string?>>)(() => Settings.BaseTopic));
        builder.CloseComponent();
        builder.AddMarkupContent(61, "\n            ");
        builder.OpenComponent<ValidationMessage<string?>>(62);
        builder.AddAttribute(63, "For", (Expression<Func<string?>>)(() => Settings.BaseTopic));
        builder.AddAttribute(64, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.AddMarkupContent(65, "\n\n           ");

        builder.AddMarkupContent(66, "<label for=\"dataFormat\" class=\"form-label text-muted \">Data format</label>\n            ");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "id", "dataFormat");
        // The select's options come from every value of MqttStreamingDataFormat, so adding an enum
        // member adds an option with no change here.
        builder.OpenComponent<InputSelect<MqttStreamingDataFormat?>>(69);
        builder.AddAttribute(70, "Value", Settings.StreamingDataFormat);
        builder.AddAttribute(71, "ValueChanged", EventCallback.Factory.Create<MqttStreamingDataFormat?>(this, value => Settings.StreamingDataFormat = value));
        builder.AddAttribute(72, "ValueExpression", (Expression<Func<MqttStreamingDataFormat?>>)(() => Settings.StreamingDataFormat));
        builder.AddAttribute(73, "ChildContent", (RenderFragment)(childBuilder =>
        {
            foreach (var selectableDataFormat in Enum.GetValues(typeof(MqttStreamingDataFormat)).Cast<MqttStreamingDataFormat>().ToList())
            {
                childBuilder.OpenElement(74, "option");
                childBuilder.AddAttribute(75, "class", "text-end");
                // The option value is the enum member itself; InputSelect parses it back to
                // MqttStreamingDataFormat? when the user picks an entry.
                childBuilder.AddAttribute(76, "value", selectableDataFormat);
                // The visible text comes from the GetDescription extension on the enum value
                // rather than from its identifier.
                childBuilder.AddContent(77, selectableDataFormat.GetDescription());
                childBuilder.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n        ");
        builder.OpenComponent<ValidationMessage<MqttStreamingDataFormat?>>(79);
        builder.AddAttribute(80, "For", (Expression<Func<MqttStreamingDataFormat?>>)(() => Settings.StreamingDataFormat));
        builder.AddAttribute(81, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.AddMarkupContent(82, "\n\n        ");

        builder.AddMarkupContent(83, "<label for=\"serialNumberInTopic\" class=\"form-label text-muted \">Use tool serial number in publish topic</label>\n        ");
        // InputToggleForm is bound to a non-nullable bool, so this setting is always either on or
        // off.
        builder.OpenComponent<InputToggleForm>(84);
        builder.AddAttribute(85, "id", "serialNumberInTopic");
        builder.AddAttribute(86, "class", "form-control");
        builder.AddAttribute(87, "Value", Settings.IsSerialNumberIncludedInTopic);
        builder.AddAttribute(88, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Settings.IsSerialNumberIncludedInTopic = value));
        builder.AddAttribute(89, "ValueExpression", (Expression<Func<bool>>)(() => Settings.IsSerialNumberIncludedInTopic));
        builder.CloseComponent();
        builder.AddMarkupContent(90, "\n        ");
        builder.OpenComponent<ValidationMessage<bool>>(91);
        builder.AddAttribute(92, "For", (Expression<Func<bool>>)(() => Settings.IsSerialNumberIncludedInTopic));
        builder.AddAttribute(93, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n    ");

        // The HF and LF topic fields each get their own container after the first column.
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "gcs-2");
        builder.AddMarkupContent(97, "<label for=\"hfSource\" class=\"form-label text-muted \">HF data topic</label>\n        ");
        builder.OpenComponent<InputText>(98);
        builder.AddAttribute(99, "id", "hfSource");
        builder.AddAttribute(100, "class", "form-control");
        builder.AddAttribute(101, "Value", Settings.HfSubject);
        builder.AddAttribute(102, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => Settings.HfSubject = value));
        builder.AddAttribute(103, "ValueExpression", (Expression<Func<string?>>)(() => Settings.HfSubject));
        builder.CloseComponent();
        builder.AddMarkupContent(104, "\n        ");
        builder.OpenComponent<ValidationMessage<string?>>(105);
        builder.AddAttribute(106, "For", (Expression<Func<string?>>)(() => Settings.HfSubject));
        builder.AddAttribute(107, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n\n    ");

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "gcs-2");
        builder.AddMarkupContent(111, "<label for=\"lfSource\" class=\"form-label text-muted \">LF data base topic</label>\n        ");
        builder.OpenComponent<InputText>(112);
        builder.AddAttribute(113, "id", "lfSource");
        builder.AddAttribute(114, "class", "form-control");
        builder.AddAttribute(115, "Value", Settings.LfSubject);
        builder.AddAttribute(116, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => Settings.LfSubject = value));
        builder.AddAttribute(117, "ValueExpression", (Expression<Func<string?>>)(() => Settings.LfSubject));
        builder.CloseComponent();
        builder.AddMarkupContent(118, "\n        ");
        builder.OpenComponent<ValidationMessage<string?>>(119);
        builder.AddAttribute(120, "For", (Expression<Func<string?>>)(() => Settings.LfSubject));
        builder.AddAttribute(121, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n\n    ");

        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "gcs-2 mt-3");
        builder.AddMarkupContent(125, "<h5>Machine Channels</h5>");
        // Falls back to an empty dictionary so rendering does not fail if MachineChannels is null;
        // in that case only the heading and the add button appear.
        foreach (var channel in Settings.MachineChannels ?? new Dictionary<int, MachineChannelConfiguration>())
        {
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "input-group mb-1");
            builder.AddMarkupContent(128, "<label for=\"channelName\" class=\"form-label text-muted me-1\">Name</label>\n            ");
            builder.OpenComponent<InputText>(129);
            builder.AddAttribute(130, "id", "channelName");
            builder.AddAttribute(131, "class", "form-control");
            builder.AddAttribute(132, "Value", channel.Value.Name);
            // The lambda captures this iteration's channel, so edits go to that row's
            // MachineChannelConfiguration; in C# a foreach variable is fresh on each iteration, so
            // rows do not share the last entry.
            builder.AddAttribute(133, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => channel.Value.Name = value));
            builder.AddAttribute(134, "ValueExpression", (Expression<Func<string?>>)(() => channel.Value.Name));
            builder.CloseComponent();
            builder.AddMarkupContent(135, "\n            ");
            builder.OpenComponent<ValidationMessage<string?>>(136);
            builder.AddAttribute(137, "For", (Expression<Func<string?>>)(() => channel.Value.Name));
            builder.AddAttribute(138, "class", "invalid-feedback");
            builder.CloseComponent();

            // Only the row with the highest key gets a delete button, and never when that key is
            // 1. Example: keys {1, 2, 3} show the button on row 3 only, and with just {1} no
            // delete button is shown. This matches RemoveMachineChannel, which always removes the
            // highest key.
            if (channel.Key == MaxMachineChannelIndex() && channel.Key > 1)
            {
                builder.OpenComponent<Button>(139);
                builder.AddAttribute(140, "Icon", "delete_forever");
                builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveMachineChannel));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // Clicking appends a new channel through AddMachineChannel; the event callback triggers a
        // rerender, so the new row appears.
        builder.OpenComponent<Button>(142);
        builder.AddAttribute(143, "Icon", "add");
        builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMachineChannel));
        builder.AddAttribute(145, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.AddContent(146, "Add channel");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The axis table is shown only while a receive data stream configuration exists;
        // DeleteReceiveDataStreamSettings clears it and the section disappears.
        if (Settings.ReceiveDataStreamConfig is not null)
        {
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "gcs-2 mt-3");
            builder.AddMarkupContent(149, "<h5>Edit axis types</h5>\n\n            ");
            builder.OpenElement(150, "table");
            // The header row is static markup with three columns: axis name, data type and unit.
            builder.AddMarkupContent(151, "<tr><td>\n                    Axis\n                </td>\n                <td>\n                    Data Type\n                </td>\n                <td>\n                    Unit\n                </td></tr>");
            // One table row per stream, taken from the dictionary's values only; kv is the stream
            // object itself, not a key-value pair.
            foreach (var kv in Settings.ReceiveDataStreamConfig.ReceiveDataStreams.Values)
            {
                builder.OpenElement(152, "tr");
                builder.AddAttribute(153, "class");

                builder.OpenElement(154, "td");
                builder.OpenElement(155, "input");
                builder.AddAttribute(156, "class", "form-control");
                builder.AddAttribute(157, "id", "name");
                builder.AddAttribute(158, "value", kv.Name);
                // The single-argument AddAttribute adds readonly as a boolean attribute, so the
                // axis name is shown but cannot be edited.
                builder.AddAttribute(159, "readonly");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(160, "\n\n                    ");

                builder.OpenElement(161, "td");
                // A non-nullable select, so every stream always has a type; a choice is written
                // straight to kv.DataStreamType and the next render reevaluates the unit column.
                builder.OpenComponent<InputSelect<ReceiveDataStreamType>>(162);
                builder.AddAttribute(163, "id", "dataType");
                builder.AddAttribute(164, "class", "form-select");
                builder.AddAttribute(165, "Value", kv.DataStreamType);
                builder.AddAttribute(166, "ValueChanged", EventCallback.Factory.Create<ReceiveDataStreamType>(this, value => kv.DataStreamType = value));
                builder.AddAttribute(167, "ValueExpression", (Expression<Func<ReceiveDataStreamType>>)(() => kv.DataStreamType));
                builder.AddAttribute(168, "ChildContent", (RenderFragment)(childBuilder =>
                {
                    foreach (var dataStreamType in Enum.GetValues(typeof(ReceiveDataStreamType)).Cast<ReceiveDataStreamType>().ToList())
                    {
                        childBuilder.OpenElement(169, "option");
                        childBuilder.AddAttribute(170, "value", dataStreamType);
                        // The option text is the enum value rendered as its name, unlike the data
                        // format select above, which uses descriptions.
                        childBuilder.AddContent(171, dataStreamType);
                        childBuilder.CloseElement();
                    }
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n\n                    ");

                builder.OpenElement(173, "td");
                // Known units are forced: the result of GetUnit is written into kv.Unit during
                // rendering and shown read-only. Example: picking MachineRotarySpeed sets Unit to
                // "rpm" on the next render, whatever it held before. For a type that GetUnit maps
                // to null, the existing Unit value is kept and becomes editable text.
                if (GetUnit(kv.DataStreamType) is not null)
                {
                    // This assignment changes the model during rendering, and no change
                    // notification is sent to the edit context for it.
                    kv.Unit = GetUnit(kv.DataStreamType);

                    builder.OpenElement(174, "input");
                    builder.AddAttribute(175, "class", "form-control");
                    builder.AddAttribute(176, "id", "unit");
                    builder.AddAttribute(177, "value", kv.Unit);
                    builder.AddAttribute(178, "readonly");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<InputText>(179);
                    builder.AddAttribute(180, "class", "form-control");
                    builder.AddAttribute(181, "id", "unit");
                    builder.AddAttribute(182, "Value", kv.Unit);
                    builder.AddAttribute(183, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => kv.Unit = value));
                    builder.AddAttribute(184, "ValueExpression", (Expression<Func<string?>>)(() => kv.Unit));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(185, "\n        ");

            // A danger-colored button that drops the whole axis configuration through
            // DeleteReceiveDataStreamSettings.
            builder.OpenComponent<Button>(186);
            builder.AddAttribute(187, "Icon", "delete_forever");
            builder.AddAttribute(188, "Color", ButtonColor.Danger);
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteReceiveDataStreamSettings));
            builder.AddAttribute(190, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.AddContent(191, "Remove current axes configuration");
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Closes the outermost container opened at the start of the method.
        builder.CloseElement();
    }
}
