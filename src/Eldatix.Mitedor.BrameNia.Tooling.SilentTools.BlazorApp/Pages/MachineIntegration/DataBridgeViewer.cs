/*
 * Shows data bridge traffic as hex tables. The upper table holds the 32-bit words sent to the
 * machine, with the previous write above the current one. The lower table holds the bytes from the
 * machine, with the last non-zero frame above the newest frame. A parent subscribes DataSent and
 * DataReceived to the bridge events. Each handler replaces fields and schedules a re-render
 * through InvokeAsync, which moves the work onto the renderer's context when the events arrive
 * from elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Machine;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    public class DataBridgeViewer : ComponentBase
    {
        /// <summary>
        /// Starts as sixteen zeros. DataSent swaps in a new array, so the column count follows the
        /// written data length divided by four.
        /// </summary>
        int[] data = new int[16];
        /// <summary>
        /// Holds the previously shown array itself rather than a copy. This works as history only
        /// because DataSent builds a fresh array instead of writing into the old one.
        /// </summary>
        int[] lastData = new int[16];
        /// <summary>
        /// Set once an all-zero frame has triggered a render, so further zero frames in a row cause
        /// no re-render.
        /// </summary>
        bool lastDataNull = false;
        /// <summary>
        /// Copy of the last received frame that had a non-zero byte. It stays displayed while idle
        /// frames arrive.
        /// </summary>
        IList<byte> lastDataReceived = new List<byte>();
        IList<byte> dataReceived = new List<byte>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "Databridge - to machine\r\n");
            // Sending data
            builder.OpenElement(1, "table");
            builder.AddAttribute(2, "class", "w-100");
            builder.OpenElement(3, "tr");
            for (int i = 0; i < data.Length; i++)
            {
                builder.OpenElement(4, "td");
                builder.AddAttribute(5, "class", "text-muted text-end");
                builder.AddContent(6, i);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n    ");
            builder.OpenElement(8, "tr");
            for (int i = 0; i < lastData.Length; i++)
            {
                builder.OpenElement(9, "td");
                builder.AddAttribute(10, "class", "text-end");
                // Format "X" gives unpadded uppercase hex, for example 255 gives FF and -1 gives
                // FFFFFFFF.
                builder.AddContent(11, lastData[i].ToString("X"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n    ");
            builder.OpenElement(13, "tr");
            for (int i = 0; i < data.Length; i++)
            {
                builder.OpenElement(14, "td");
                builder.AddAttribute(15, "class", "text-end");
                builder.AddContent(16, data[i].ToString("X"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(17, "\r\n  from machine\r\n");
            // Receiving data
            builder.OpenElement(18, "table");
            builder.OpenElement(19, "tr");
            for (int i = 0; i < dataReceived.Count; i++)
            {
                builder.OpenElement(20, "td");
                builder.AddAttribute(21, "class", "text-muted text-end");
                // Labels are offset by eight because DataReceived keeps bytes starting at offset 8
                // of the frame, so the first column reads 8.
                builder.AddContent(22, i + 8);
                builder.CloseElement();
            }
            builder.CloseElement();
            // This row is left out until a non-zero frame has been received.
            if (lastDataReceived.Count > 0)
            {
                builder.OpenElement(23, "tr");
                for (int i = 0; i < lastDataReceived.Count; i++)
                {
                    builder.OpenElement(24, "td");
                    builder.AddAttribute(25, "class", "text-end");
                    builder.AddContent(26, lastDataReceived[i].ToString("X"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(27, "tr");
            for (int i = 0; i < dataReceived.Count; i++)
            {
                builder.OpenElement(28, "td");
                builder.AddAttribute(29, "class", "text-end");
                builder.AddContent(30, dataReceived[i].ToString("X"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
        }

        public void DataSent(object sender, BridgeDataWrittenEventArgs e)
        {
            lastData = data;
            // Groups the bytes by four and reads each group as an int in machine byte order; on
            // little-endian, 01 00 00 00 gives 1. A last group shorter than four bytes makes
            // ToInt32 throw, so the length must be a multiple of four.
            data = e.Data.Chunk(4).Select(c => BitConverter.ToInt32(c.AsSpan())).ToArray();

            InvokeAsync(StateHasChanged);
        }

        public void DataReceived(object sender, BridgeDataReceivedEventArgs e)
        {
            // Keeps bytes 8 through 47, forty bytes in all. A frame shorter than 48 bytes makes
            // the range throw.
            dataReceived = e.Data.ToArray()[8..48];
            // A non-zero frame always re-renders and becomes the remembered frame. An all-zero
            // frame re-renders only the first time in a run, so the field still updates but idle
            // frames are not redrawn.
            if (dataReceived.Any(b => b != 0) == true)
            {
                lastDataReceived = new List<byte>(dataReceived);
                lastDataNull = false;
                InvokeAsync(StateHasChanged);
            }
            else if (lastDataNull == false)
            {
                InvokeAsync(StateHasChanged);
                lastDataNull = true;
            }
        }
    }
}
