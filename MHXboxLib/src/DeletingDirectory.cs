/*
 * Callback signatures for progress and connection events: item counts as current and total, file
 * bytes as position and total, and FTP connection notices carrying host and port.
 */
namespace MHXboxLib
{
    public delegate void DeletingDirectory(DeleteEventArgs a);
    public delegate void DeletingFile(DeleteEventArgs e);
    public delegate void StartProcessOfItem(int currentItem, int totalItems);
    public delegate void WritingFile(string fileName, long position, long total);
    public delegate void DownloadingFile(string fileName, long position, long total);
    public delegate void StartProcessWritingFile(string fileName);
    public delegate void ConnectingFTP(string IP, int Port);
    public delegate void ConnectedFTP(string IP, int Port);
}
