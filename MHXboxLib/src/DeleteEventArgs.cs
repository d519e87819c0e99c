/*
 * Carries progress data for a delete operation: the name of the current item, its position, and
 * separate directory and file totals whose sum gives the overall item count. Every value except
 * that sum can be changed after construction.
 */
namespace MHXboxLib
{
	//Event-Argument für das Löschvorgang
    public class DeleteEventArgs
    {
        private int                 m_totalDirectories;
        private int                 m_totalFiles;
        private int                 m_currentItem;
        private string              m_name;

        /// <summary>
        /// Arguments come name first, then directory total, file total and position, which differs
        /// from the field order; swapping the two int totals still compiles.
        /// </summary>
        public DeleteEventArgs(string  name, int totalDirectories, int totalFiles, int currentItem)
        {
            m_totalDirectories  = totalDirectories;
            m_totalFiles        = totalFiles;
            m_currentItem       = currentItem;
            m_name              = name;
        }

        public string  Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name  = value;
            }
        }

        public int CurrentItem
        {
            get
            {
                return m_currentItem;
            }
            set
            {
                m_currentItem   = value;
            }
        }

        public int  TotalItems
        {
            get
            {
                // Computed on each read rather than stored, so it follows later changes to either
                // total; for example, 3 directories and 12 files give 15.
                return m_totalDirectories + m_totalFiles;
            }
        }

        public int TotalDirectories
        {
            get
            {
                return m_totalDirectories;
            }
            set
            {
                m_totalDirectories  = value;
            }
        }

        public int TotalFiles
        {
            get
            {
                return m_totalFiles;
            }
            set
            {
                m_totalFiles    = value;
            }
        }
    }
}
