// Stand-in for the HttpMultipartParser library: only what WebSrv.cs calls, handing on to
// Microsoft.AspNetCore.WebUtilities' MultipartReader. Parses a whole multipart/form-data body at construction.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace HttpMultipartParser {
    public class ParameterPart {
        public string Data { get; set; }
    }

    public class FilePart {
        public string FileName { get; set; }
        public Stream Data { get; set; }
    }

    public class MultipartFormDataParser {
        /// <summary>The text fields by name.</summary>
        public Dictionary<string, ParameterPart> Parameters { get; } = new Dictionary<string, ParameterPart>();
        /// <summary>The file fields, in the order sent.</summary>
        public List<FilePart> Files { get; } = new List<FilePart>();

        public MultipartFormDataParser(Stream stream, string boundary, Encoding encoding) {
            MultipartReader reader = new MultipartReader(boundary, stream);
            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null) {
                ContentDispositionHeaderValue cd = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
                if (cd.IsFileDisposition()) {
                    MemoryStream data = new MemoryStream();
                    section.Body.CopyTo(data);
                    data.Position = 0;
                    Files.Add(new FilePart { FileName = HeaderUtilities.RemoveQuotes(cd.FileName).Value, Data = data });
                } else {
                    Parameters[HeaderUtilities.RemoveQuotes(cd.Name).Value] = new ParameterPart { Data = new StreamReader(section.Body, encoding).ReadToEnd() };
                }
            }
        }
    }
}
