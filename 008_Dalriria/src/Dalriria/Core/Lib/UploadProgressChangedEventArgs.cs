/*
 * Event argument types for upload progress and for upload completion. The progress type carries a
 * percentage. The completion type carries either a response string or an error with a cancelled
 * flag. All setters are internal, so only code in the same assembly can change a value after
 * construction.
 */
using System;

namespace Dalriria.Core.Lib
{
    public class UploadProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The value is stored without a range check, so a negative value or one above 100 passes
        /// through unchanged.
        /// </summary>
        public UploadProgressChangedEventArgs(int progressPercentage)
        {
            this.ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage
        {
            get; internal set;
        }
    }

    public class UploadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Success with no response text: Error and WebresponseString stay null and Cancelled is
        /// false.
        /// </summary>
        public UploadCompletedEventArgs()
        {
            this.Cancelled = false;
        }

        /// <summary>
        /// Error stays null here, so a handler can tell this case from the failure constructor's by
        /// checking Error.
        /// </summary>
        public UploadCompletedEventArgs(string webResponseString)
        {
            this.Cancelled = false;
            this.WebresponseString = webResponseString;
        }

        /// <summary>
        /// The failure constructor. Cancelled takes the flag exactly as passed, even when error is
        /// null, and WebresponseString stays null.
        /// </summary>
        public UploadCompletedEventArgs(Exception error, bool uploadWasCancelled)
        {
            this.Cancelled = uploadWasCancelled;
            this.Error = error;
        }

        public Exception Error
        {
            get; internal set;
        }

        public bool Cancelled
        {
            get; internal set;
        }

        public string WebresponseString
        {
            get; internal set;
        }
    }
}
