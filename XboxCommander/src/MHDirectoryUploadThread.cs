/*
 * Runs a directory upload on a background thread so the caller is not blocked. Callers set the
 * public handler fields, then call UploadDirectory, which starts the worker. The worker relays the
 * target's progress events while the upload runs, then reports abort or completion.
 */
using System.Threading;
using MHXboxLib;

namespace XboxCommander
{
    public class MHDirectoryUploadThread
    {
        public Finished OnFinished;
        public Finished OnAborted;
        private Thread thread;
        public MHXboxLib.WritingFile OnWritingFile;
        public MHXboxLib.StartProcessOfItem OnStartProcessItem;

        private string path;
        private MHXboxLib.MHXbox uploadTo;

        public MHDirectoryUploadThread()
        {
        }

        public void UploadDirectory(string path, MHXboxLib.MHXbox uploadTo)
        {
            this.uploadTo = uploadTo;
            this.path = path;
            
            thread = new Thread(new ThreadStart(ThreadFunction));
            thread.Start();
        }

        protected void ThreadFunction()
        {
            uploadTo.OnWritingFile += OnWritingFile;
            uploadTo.OnStartProcessItem += OnStartProcessItem;
            uploadTo.UploadDirectory(path);            
            // Only one of OnAborted or OnFinished is raised, chosen by the target's abort state,
            // and only when the matching handler is set.
            if (uploadTo.Aborted() && OnAborted != null)
                OnAborted();
            
            uploadTo.OnWritingFile -= OnWritingFile;
            uploadTo.OnStartProcessItem -= OnStartProcessItem;
            
            if (OnFinished != null && uploadTo.Aborted() == false)
                OnFinished();
        }

        /// <summary>
        /// Only usable after UploadDirectory, since uploadTo is null until then; it signals the
        /// target rather than stopping the thread itself.
        /// </summary>
        public void Abort()
        {
            uploadTo.Abort();
        }
    }
}
