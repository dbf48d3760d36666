// Stand-in for Windows' IFileOperation wrapper, which this machine does not have: it queues moves
// and copies, performs them in order with System.IO, and tells its progress sink about each one.
using System;
using System.Collections.Generic;
using System.IO;

namespace TorreRel.IO
{
    /// <summary>
    /// Told about each operation a FileOperation performs.
    /// </summary>
    public class FileOperationProgressSink
    {
        public virtual void PostMoveItem(string source, string destination, Exception error) { }
        public virtual void PostCopyItem(string source, string destination, Exception error) { }
        public virtual void FinishOperations(bool allPerformed) { }
    }

    public class FileOperation : IDisposable
    {
        private readonly FileOperationProgressSink sink;
        private readonly List<KeyValuePair<bool, string[]>> queue = new List<KeyValuePair<bool, string[]>>();

        public FileOperation(FileOperationProgressSink progressSink)
        {
            sink = progressSink ?? new FileOperationProgressSink();
            ConfirmOperations = true;
        }

        /// <summary>
        /// When true, an operation whose target exists is not performed (nobody is here to
        /// confirm it); when false, the target is replaced.
        /// </summary>
        public bool ConfirmOperations { get; set; }

        public void MoveItem(string source, string destinationFolder, string newName)
        {
            queue.Add(new KeyValuePair<bool, string[]>(true, new[] { source, Path.Combine(destinationFolder, newName) }));
        }

        public void CopyItem(string source, string destinationFolder, string newName)
        {
            queue.Add(new KeyValuePair<bool, string[]>(false, new[] { source, Path.Combine(destinationFolder, newName) }));
        }

        /// <summary>
        /// Performs the queued operations; false when one was left out for want of confirmation.
        /// An operation that fails is reported to the sink and the others go on.
        /// </summary>
        public bool PerformOperations()
        {
            bool allPerformed = true;
            foreach (KeyValuePair<bool, string[]> operation in queue)
            {
                string source = operation.Value[0], destination = operation.Value[1];
                Exception error = null;
                try
                {
                    if (File.Exists(destination) && ConfirmOperations)
                    {
                        allPerformed = false;
                        throw new IOException("The file '" + destination + "' exists and the operation was not confirmed");
                    }
                    if (operation.Key)
                    {
                        if (File.Exists(destination))
                            File.Delete(destination);
                        File.Move(source, destination);
                    }
                    else
                        File.Copy(source, destination, true);
                }
                catch (Exception e)
                {
                    error = e;
                }
                if (operation.Key)
                    sink.PostMoveItem(source, destination, error);
                else
                    sink.PostCopyItem(source, destination, error);
            }
            queue.Clear();
            sink.FinishOperations(allPerformed);
            return allPerformed;
        }

        public void Dispose()
        {
            queue.Clear();
        }
    }
}
