/*
 * Renders a hidden file input and a visible button that clicks the input through JavaScript. The
 * selected files are then read back through JS interop as data-URL strings. Each string is parsed
 * into a FileData, the resulting array replaces Files, and Uploaded is raised with the file count.
 * The input and both JS calls are linked by the fixed element id "Xinputfile00".
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading.Tasks;

    public class Upload : ComponentBase
    {
        [Parameter] public FileData[] Files { set; get; } = null!;

        [Parameter] public string Filter { get; set; } = null!;

        [Parameter] public string Title { get; set; } = null!;

        [Parameter]  public bool AllowMulitple { get; set; } = false;

        [Parameter] public EventCallback<int> Uploaded { get; set; }

        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The two branches differ only in the multiple attribute. Each branch uses its own
            // sequence numbers, so the renderer treats them as distinct elements when
            // AllowMulitple changes.
            if (AllowMulitple)
            {
                builder.OpenElement(0, "input");
                builder.AddAttribute(1, "id", "Xinputfile00");
                builder.AddAttribute(2, "type", "file");
                builder.AddAttribute(3, "accept", Filter);
                builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UploadFile));
                builder.AddAttribute(5, "multiple");
                builder.AddAttribute(6, "hidden");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(7, "input");
                builder.AddAttribute(8, "id", "Xinputfile00");
                builder.AddAttribute(9, "type", "file");
                builder.AddAttribute(10, "accept", Filter);
                builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UploadFile));
                builder.AddAttribute(12, "hidden");
                builder.CloseElement();
            }

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "btn btn-primary");
            // The native input is hidden, so this button is the only visible trigger.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickUpload));
            builder.AddContent(16, Title);
            builder.CloseElement();
        }

        /// <summary>
        /// Runs on the input's change event. Files is replaced rather than appended to. Uploaded
        /// receives the array length, for example 3 when three strings come back.
        /// </summary>
        async Task UploadFile()
        {
            string[] fDatas = await JSRuntime.InvokeAsync<string[]>("blazorExtensions.GetFileData", "Xinputfile00");

            List<FileData> filesData = new List<FileData>();

            foreach (string fData in fDatas)
            {
                filesData.Add(new FileData(fData));
            }

            this.Files = filesData.ToArray();

            await this.Uploaded.InvokeAsync(this.Files.Length);
        }

        async Task ClickUpload()
        {
            await JSRuntime.InvokeVoidAsync("blazorExtensions.InvokeClick", "Xinputfile00");
        }

        public class FileData
        {
            public string Base64 { get; set; } = null!;
            /// <summary>
            /// Decoded from Base64 again on every access.
            /// </summary>
            public byte[] Bytes { get { return Convert.FromBase64String(Base64); } }
            public string MIMEType { get; set; } = null!;
            public string TextContent { set; get; } = null!;

            /// <summary>
            /// Expects a string of the form "data:&lt;mime&gt;;base64,&lt;payload&gt;". The first
            /// five characters ("data:") are removed and ";base64" is stripped, so
            /// "data:text/plain;base64,…" gives MIMEType "text/plain". Blank input, or input
            /// without a comma, returns early and leaves every property null.
            /// </summary>
            public FileData(string data)
            {
                if(string.IsNullOrWhiteSpace(data) || !data.Contains(","))
                {
                    return;
                }
                var d = data.Split(',');

                this.MIMEType = d[0].Remove(0, 5).Replace(";base64", "");
                this.Base64 = d[1];

                if (this.MIMEType.StartsWith("text/"))
                {
                    this.TextContent = Encoding.UTF8.GetString(this.Bytes);
                }
            }
        }
    }
}
