/*
 * Streams a file from disk for a wildcard path. The path must be non-empty and must resolve under
 * the storage base path. The response is marked for inline display with the file's name and sent
 * as a generic binary type.
 */
using Microsoft.AspNetCore.Mvc;
using Eldatix.Mitedor.Common;
using System.Net.Mime;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DownloadFileController : Controller
    {
        public DownloadFileController(IStoragePathProvider storagePathProvider)
        {
            this.storagePathProvider = storagePathProvider;
        }

        [HttpGet("{*sourceFilePath}")]
        public ActionResult Get(string? sourceFilePath)
        {
            if (string.IsNullOrEmpty(sourceFilePath))
            {
                return BadRequest();
            }
            // GetFullPath resolves relative segments such as ".." before the prefix test, so the
            // comparison is made against the resolved location rather than the raw text.
            if (!Path.GetFullPath(sourceFilePath).StartsWith(storagePathProvider.BasePath))
            {
                return BadRequest();
            }
            if (!System.IO.File.Exists(sourceFilePath))
            {
                return NotFound();
            }

            var cd = new ContentDisposition
            {
                FileName = Path.GetFileName(sourceFilePath),
                Inline = true, // false = prompt the user for downloading;  true = browser to try to show the file inline
            };
            // The header is written to the response directly, before File() builds the result that
            // streams the content.
            Response.Headers.ContentDisposition = cd.ToString();

            var stream = System.IO.File.OpenRead(sourceFilePath);
            var mimeType = "application/octet-stream";

            return File(stream, mimeType);
        }

        private IStoragePathProvider storagePathProvider;
    }
}
