/*
 * Holds a drive name and an integer drive type as two independently settable values, with no
 * validation or interpretation of either in this class.
 */
using System.Windows.Forms;
using System.Management;
using MHXboxLib;

namespace XboxCommander
{
    public class MHDriveSetting
    {
        private string _DriveName;
        private int _DriveType;

        public MHDriveSetting()
        {
        }

        public string DriveName
        {
            get { return _DriveName; }
            set { _DriveName = value; }
        }

        public int DriveType
        {
            get { return _DriveType; }
            set { _DriveType = value; }
        }
    }
}
