/*
 * Uploads a single file on a background thread. UploadFile stores the file name and target and
 * starts the worker, which forwards the target's write-progress events to OnWritingFile for the
 * duration of the upload.
 */
using System.Threading;
using System.Windows.Forms;
using MHXboxLib;

namespace XboxCommander
{
    public class MHFileUploadThread
    {
        public Finished OnFinished;
        public Finished OnAborted;
        private Thread thread;
        public MHXboxLib.WritingFile OnWritingFile;

        private string fileName;
        private MHXboxLib.MHXbox uploadTo;

        public MHFileUploadThread()
        {
        }

        public void UploadFile(string fileName, MHXboxLib.MHXbox uploadTo)
        {
            this.uploadTo = uploadTo;
            this.fileName = fileName;
            
            thread = new Thread(new ThreadStart(ThreadFunction));
            thread.Start();
        }

        protected void ThreadFunction()
        {
            uploadTo.OnWritingFile += OnWritingFile;
            uploadTo.UploadFile(fileName);
            uploadTo.OnWritingFile -= OnWritingFile;
            // Raised once the synchronous upload call returns normally, provided a handler is set,
            // with no check of abort state.
            if (OnFinished != null)
                OnFinished();
        }
        
        public void Abort()
        {
        }
    }
}
