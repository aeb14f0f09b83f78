/*
 * Finds recording folders left behind by an earlier run and uploads them again, one at a time.
 * RecoverCrashedRecordings scans once per process on a background task. PerformRecovery gathers
 * candidate folders from the temp folder and, when saving is enabled, from the saved-recordings
 * location; it keeps those holding an init.mp4 and at least one segment file, and prepares an
 * uploader for each while upload slots remain. Prepared uploaders wait in a shared queue:
 * ProcessQueue starts one, and its completion or error calls OnUploadFinished, which clears the
 * active uploader and schedules the next one after a one-second delay. Cancel stops the active
 * upload or drops a queued one and deletes its folder; shared state is guarded by a single lock.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dalriria.Core.Lib.StreamingUpload
{
    public static class StreamingUploadCrashRecovery
    {
        /// <summary>
        /// Set under the lock on the first call so that later calls to RecoverCrashedRecordings
        /// return without scanning again; nothing resets it.
        /// </summary>
        private static bool _hasRun = false;
        private static readonly object _lock = new object();
        /// <summary>
        /// Uploaders prepared but not yet started, in the order PerformRecovery added them (oldest
        /// folder first); ProcessQueue takes from the front.
        /// </summary>
        private static Queue<StreamingRecordingUploader> _recoveryQueue = new Queue<StreamingRecordingUploader>();
        /// <summary>
        /// True while an uploader taken by ProcessQueue is running; ProcessQueue starts no other
        /// until OnUploadFinished clears it.
        /// </summary>
        private static bool _isRecovering = false;
        /// <summary>
        /// The single active uploader; OnUploadFinished compares against it to drop events from
        /// other uploaders, and Cancel checks it before the queue.
        /// </summary>
        private static StreamingRecordingUploader _currentUploader;

        public static void RecoverCrashedRecordings()
        {
            // Checking and setting the flag inside the lock keeps two concurrent first calls from
            // both starting a scan.
            lock (_lock)
            {
                if (_hasRun) return;
                _hasRun = true;
            }
            // The scan and file-system reads run off the caller's thread; any exception is logged
            // rather than rethrown, so the caller never sees a failure.
            Task.Run(() => {
                try {
                    PerformRecovery();
                } catch (Exception ex) {
                    JSLog.Log($"CrashRecovery :: Error during recovery: {ex.Message}", JSLog.LogType.Exception, JSLog.LogLevel.General);
                }
            });
        }

        private static void PerformRecovery()
        {
            JSLog.Log("CrashRecovery :: Starting scan for orphaned recordings...", JSLog.LogType.Info, JSLog.LogLevel.General);
            
            var recordingsDirs = GetRecordingDirectories();
            // A local copy of the slot count, decremented for each queued upload so the limit
            // applies across the whole scan.
            int remainingSlots = JSHelperFuncs.GetRemainingUploadSlots();
            bool enforcesLimit = JSHelperFuncs.ShouldEnforceUploadsLimit();
            int skippedDueToLimit = 0;
            int foundRecordings = 0;
            
            bool queuedAny = false;
            int recoveryPosition = 0;
            
            foreach (var dir in recordingsDirs)
            {
                if (IsValidRecording(dir))
                {
                    foundRecordings++;
                    JSLog.Log($"CrashRecovery :: Found valid orphaned recording: {dir}", JSLog.LogType.Info, JSLog.LogLevel.General);
                    
                    // Example: with the limit enforced and 2 slots, four valid folders give two
                    // queued uploads, then skippedDueToLimit=2 and foundRecordings=4.
                    if (enforcesLimit && remainingSlots <= 0)
                    {
                        skippedDueToLimit++;
                        JSLog.Log($"CrashRecovery :: Upload limit reached, not queuing: {dir}", JSLog.LogType.Info, JSLog.LogLevel.General);
                        continue;
                    }
                    
                    // Only the first successfully prepared uploader gets forceQueued false; every
                    // later one gets true. recoveryPosition advances only when QueueUpload returns
                    // an uploader, so a failed preparation doesn't shift it.
                    bool forceQueued = recoveryPosition > 0;
                    var newUploader = QueueUpload(dir, forceQueued);
                    if (newUploader != null)
                    {
                        _recoveryQueue.Enqueue(newUploader);
                        queuedAny = true;
                        recoveryPosition++;
                        
                        if (enforcesLimit)
                        {
                            remainingSlots--;
                        }
                    }
                }
            }

            // The limit notice is sent once after the scan, not once per skipped folder.
            if (skippedDueToLimit > 0)
            {
                JSLog.Log($"CrashRecovery :: Skipped {skippedDueToLimit} of {foundRecordings} orphaned recording(s) due to upload limit", JSLog.LogType.Info, JSLog.LogLevel.General);
                JSHelperFuncs.NotifyUploadsLimitReached();
            }

            if (queuedAny)
            {
                ProcessQueue();
            }
        }

        /// <summary>
        /// Starts at most one upload at a time. It is called after the scan and again after each
        /// finish, and returns without work when busy or when the queue is empty. The start call
        /// runs while the lock is held.
        /// </summary>
        private static void ProcessQueue()
        {
            lock (_lock)
            {
                if (_isRecovering) return; // Already busy
                if (_recoveryQueue.Count == 0) return;

                _isRecovering = true;
                _currentUploader = _recoveryQueue.Dequeue();
                StartRecoveryUpload(_currentUploader);
            }
        }

        private static StreamingRecordingUploader QueueUpload(string dir, bool forceQueued)
        {
            try
            {
                // A non-streaming uploader, or an exception, yields null and the folder is not
                // queued.
                var uploader = RecordingUploaderService.CreateUploader(true, dir, CaptureControllerType.VideoWithAudio);
                if (uploader is StreamingRecordingUploader streamingUploader)
                {
                    streamingUploader.Prepare(forceQueued);
                    
                    // Completion and error both go to OnUploadFinished, so the queue advances
                    // either way.
                    streamingUploader.UploadCompleted += (item) => 
                    {
                        OnUploadFinished(streamingUploader);
                    };
                    
                    streamingUploader.UploadError += (err) => 
                    {
                        OnUploadFinished(streamingUploader); // Even on error, move to next
                    };
                    
                    return streamingUploader;
                }
            }
            catch (Exception ex)
            {
                JSLog.Log($"CrashRecovery :: Failed to prepare upload for {dir}: {ex.Message}", JSLog.LogType.Exception, JSLog.LogLevel.General);
            }
            return null;
        }

        /// <summary>
        /// Slots are checked again because the limit can change between the scan and the moment
        /// this uploader reaches the front. A refused or failing uploader still goes through
        /// OnUploadFinished, so the next queued item gets its turn and the same check.
        /// </summary>
        private static void StartRecoveryUpload(StreamingRecordingUploader streamingUploader)
        {
            try
            {
                if (JSHelperFuncs.ShouldEnforceUploadsLimit() && JSHelperFuncs.GetRemainingUploadSlots() <= 0)
                {
                    JSLog.Log($"CrashRecovery :: Upload limit reached, not starting recovered upload", JSLog.LogType.Info, JSLog.LogLevel.General);
                    JSHelperFuncs.NotifyUploadsLimitReached();
                    OnUploadFinished(streamingUploader);
                    return;
                }

                string tempId = Path.GetFileName(streamingUploader.BucketFileCode);
                JSLog.Log($"CrashRecovery :: Starting recovered upload", JSLog.LogType.Info, JSLog.LogLevel.General);

                streamingUploader.Start();
                streamingUploader.Recover();
            }
            catch (Exception ex)
            {
                JSLog.Log($"CrashRecovery :: Failed to start upload: {ex.Message}", JSLog.LogType.Exception, JSLog.LogLevel.General);
                OnUploadFinished(streamingUploader);
            }
        }

        /// <summary>
        /// Only the active uploader can end the current turn; events from any other uploader are
        /// logged and dropped. When reached from StartRecoveryUpload it runs while ProcessQueue
        /// already holds the lock on the same thread, which C# lock allows because it is reentrant.
        /// The next ProcessQueue call is scheduled outside the lock.
        /// </summary>
        private static void OnUploadFinished(StreamingRecordingUploader uploader)
        {
            lock (_lock)
            {
                if (_currentUploader != uploader)
                {
                    JSLog.Log($"CrashRecovery :: Ignoring finish event from stale uploader", JSLog.LogType.Info, JSLog.LogLevel.General);
                    return;
                }

                if (_currentUploader != null)
                {
                    _currentUploader.UploadCompleted -= (item) => OnUploadFinished(uploader);
                    _currentUploader.UploadError -= (err) => OnUploadFinished(uploader);
                    _currentUploader.Dispose();
                }
                
                _isRecovering = false;
                _currentUploader = null;
            }

            // Small delay before next one to let the current one settle in list
            Task.Delay(1000).ContinueWith(_ => ProcessQueue());
        }

        /// <summary>
        /// A null or empty code returns at once. The active uploader matches on BucketFileCode or
        /// TempId, while queued uploaders match on BucketFileCode only.
        /// </summary>
        public static void Cancel(string tempIdOrCode)
        {
            if (string.IsNullOrEmpty(tempIdOrCode)) return;
            JSLog.Log($"CrashRecovery :: Requesting cancellation for {tempIdOrCode}", JSLog.LogType.Info, JSLog.LogLevel.General);

            lock (_lock)
            {
                // 1. Stop if currently active
                if (_currentUploader != null && (_currentUploader.BucketFileCode == tempIdOrCode || _currentUploader.TempId == tempIdOrCode))
                {
                    JSLog.Log($"CrashRecovery :: Cancelling active recovery upload.", JSLog.LogType.Info, JSLog.LogLevel.General);
                    // The path is read before Cancel so the folder can still be found and deleted
                    // afterwards.
                    string folderPath = _currentUploader.FolderPath;
                    _currentUploader.Cancel();
                    
                    // Delete the folder after cancel
                    try {
                        // A failed delete is logged at Info level and swallowed, so Cancel itself
                        // does not throw for it.
                        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath)) {
                            JSLog.Log($"CrashRecovery :: Deleting cancelled active recording folder: {folderPath}", JSLog.LogType.Info, JSLog.LogLevel.General);
                            Directory.Delete(folderPath, true);
                        }
                    } catch (Exception ex) {
                        JSLog.Log($"CrashRecovery :: Failed to delete active folder: {ex.Message}", JSLog.LogType.Info, JSLog.LogLevel.General);
                    }
                    return;
                }

                // 2. Check queue
                if (_recoveryQueue.Count > 0)
                {
                    // The queue is rebuilt by copying it, clearing it and re-enqueuing each
                    // non-matching uploader, which keeps their order. Every matching uploader is
                    // removed, not just the first.
                    var queue = _recoveryQueue.ToArray();
                    _recoveryQueue.Clear();
                    foreach (var u in queue)
                    {
                        if (u.BucketFileCode == tempIdOrCode)
                        {
                            JSLog.Log($"CrashRecovery :: Removing queued item {tempIdOrCode}", JSLog.LogType.Info, JSLog.LogLevel.General);
                            u.Dispose();
                            
                            // Delete the folder
                            try {
                                if (!string.IsNullOrEmpty(u.FolderPath) && Directory.Exists(u.FolderPath)) {
                                    JSLog.Log($"CrashRecovery :: Deleting cancelled recording folder: {u.FolderPath}", JSLog.LogType.Info, JSLog.LogLevel.General);
                                    Directory.Delete(u.FolderPath, true);
                                }
                            } catch (Exception ex) {
                                JSLog.Log($"CrashRecovery :: Failed to delete folder: {ex.Message}", JSLog.LogType.Info, JSLog.LogLevel.General);
                            }
                        }
                        else
                        {
                            _recoveryQueue.Enqueue(u);
                        }
                    }
                }
            }
        }

        private static IEnumerable<string> GetRecordingDirectories()
        {
            // The HashSet drops a path seen twice, for example when both scanned locations resolve
            // to the same string.
            var dirs = new HashSet<string>();
            
            ScanFolder(JSPaths.GetTempFolder(), dirs);
            
            if (Settings.Default.SaveRecordings && 
                !string.IsNullOrEmpty(Settings.Default.SaveRecordingsLoc) && 
                Directory.Exists(Settings.Default.SaveRecordingsLoc))
            {
                ScanFolder(Settings.Default.SaveRecordingsLoc, dirs);
            }

            // Sort by creation time ascending (older first)
            return dirs.OrderBy(d => Directory.GetCreationTime(d));
        }

        /// <summary>
        /// Looks only at direct child folders whose names start with "Screen Recording". A missing
        /// or unreadable path is logged and adds nothing.
        /// </summary>
        private static void ScanFolder(string path, HashSet<string> dirs)
        {
            try
            {
                var foundDirs = Directory.GetDirectories(path, "Screen Recording*");
                foreach (var d in foundDirs)
                {
                    DateTime lastTime = Directory.GetCreationTime(d);
                    // Example: a folder created 10 seconds ago is skipped, while one created 45
                    // seconds ago is added.
                    if (DateTime.Now - lastTime < TimeSpan.FromSeconds(30)) // Force a 30-second cool-down on recent starts
                    {
                        continue;
                    }
                    dirs.Add(d);
                }
            }
            catch (Exception ex)
            {
                JSLog.Log($"CrashRecovery :: Error scanning folder {path}: {ex.Message}", JSLog.LogType.Info, JSLog.LogLevel.General);
            }
        }

        /// <summary>
        /// Both files must sit directly in the folder: init.mp4 and at least one segment_*.m4s.
        /// </summary>
        private static bool IsValidRecording(string dir)
        {
            return File.Exists(Path.Combine(dir, "init.mp4")) && 
                   Directory.GetFiles(dir, "segment_*.m4s").Length > 0;
        }
    }
}
