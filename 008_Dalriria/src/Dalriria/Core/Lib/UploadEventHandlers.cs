/*
 * Declares the delegate types that upload code uses for its events: bucket and file creation,
 * per-file progress, direct and multipart completion, and newly generated upload identifiers. Each
 * carries only a signature; the code that raises it decides the values.
 */
using System;
using System.Collections.Generic;
using Dalriria.Core.Helpers;
using Dalriria.Core.Utils;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Lib
{
    public delegate void BucketCreatedEventHandler(object sender, EventArgs e);

    public delegate void CurrentUploadFileEventHandler(object sender, int file);

    /// <summary>
    /// The response parameter is optional, so it may be raised with only the failed flag, and
    /// handlers must then cope with a null response.
    /// </summary>
    public delegate void DirectUploadFailedEventHandler(bool failed, JSWebApiResponse response = null);

    public delegate void FileCreatedEventHandler(JObject jobject);

    public delegate void MultipartFileUploadCompletedEventHandler(Dictionary<string, string> multipartInfo, int fileNumber, bool isLastFile, bool isDirectUpload);

    /// <summary>
    /// status separates completed, cancelled and failed uploads using the UPLOADCOMPLETIONSTATUS
    /// values.
    /// </summary>
    public delegate void MultipartUploadCompleteEventHandler(JSWebApiResponse response, UPLOADCOMPLETIONSTATUS status);

    public delegate void NewDirectInformationGenerated(string uploadID, string uploadUrl, Dictionary<string, string> headers);

    public delegate void NewMultipartInformationGenerated(string uploadID, string uploadKey);

    public delegate void UploadCompletedEventHandler(object sender, UploadCompletedEventArgs e);

    public delegate void UploadProgressChangedEventHandler(object sender, UploadProgressChangedEventArgs e);
}
