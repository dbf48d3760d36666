/*
 * Turns the progress callbacks of a FileOperation into lines of the update log. A move is logged
 * as a backed-up file and a copy as an updated file, with the error message added when the
 * operation failed. The end of the batch is logged as whether every operation was performed. Each
 * line is flushed at once, so it reaches the writer's target as soon as the operation is reported.
 */
using System;
using System.IO;
using TorreRel.IO;

namespace TorreRel.Updates.Automatic
{
    /// <summary>
    /// Writes each file operation of an update to the update log.
    /// </summary>
    public class UpdateProgressSink : FileOperationProgressSink
    {
        private readonly TextWriter log;

        public UpdateProgressSink(TextWriter log)
        {
            this.log = log;
        }

        public override void PostMoveItem(string source, string destination, Exception error)
        {
            Write("Backed Up File", source, destination, error);
        }

        public override void PostCopyItem(string source, string destination, Exception error)
        {
            Write("Updated File", source, destination, error);
        }

        public override void FinishOperations(bool allPerformed)
        {
            log.WriteLine(allPerformed ? "All file operations performed" : "Some file operations were not performed");
            log.Flush();
        }

        private void Write(string action, string source, string destination, Exception error)
        {
            log.WriteLine(action + ": " + source + " -> " + destination + (error == null ? "" : " failed: " + error.Message));
            log.Flush();
        }
    }
}
