/*
 * Holds the details of one xiso upload: file names, counts, sizes, the target directories and a
 * storage flag. The FTP connection settings are read through a shared MHFtp.Configuration object.
 * All values are set once by the full constructor and are then only read through getter methods.
 */
using System;

namespace MHXboxLib{
    public class Info
    {
        private string xisofilename;
        private double totisofile;
        private double totsizefile;
        private string ISOFileName;
        private string xboxdir;
        private string gamedir;
        private bool hdd;
        private MHFtp.Configuration FTPinfo;

        /// <summary>
        /// Leaves every field at its default, so FTPinfo is null. The FTP getters can only be used
        /// on instances built with the other constructor.
        /// </summary>
        public Info()
        {
            Console.WriteLine("Loading default Xiso.");
        }

        /// <summary>
        /// The configuration reference is stored as given. The FTP getters read it on each call, so
        /// they reflect any later changes made to that object.
        /// </summary>
        public Info(string xisofilename, double totisofile, double totsizefile, string ISOFileName, string xboxdir, string gamedir, bool hdd, MHFtp.Configuration FTPinfo)
        {
            this.xisofilename = xisofilename;
            this.totisofile = totisofile;
            this.totsizefile = totsizefile;
            this.ISOFileName = ISOFileName;
            this.xboxdir = xboxdir;
            this.gamedir = gamedir;
            this.hdd = hdd;
            this.FTPinfo = FTPinfo;
        }

        public String getXisoFileName() {
            return xisofilename;
        }

        public double getNbrFiles()
        {
            return totisofile;
        }

        public double getSize()
        {
            return totsizefile;
        }

        public String getISOFileName()
        {
            return ISOFileName;
        }

        public String getXboxDirectory()
        {
            return xboxdir;
        }

        public String getGameDirectory()
        {
            return gamedir;
        }

        public Boolean getHdd(){
            return hdd;
        }

        public String getFtpUser()
        {
            return FTPinfo.getUser();
        }

        public String getFtpPassword()
        {
            return FTPinfo.getPassword();
        }

        public String getFtpIp()
        {
            return FTPinfo.getIp();
        }

        public int getFtpPort()
        {
            return FTPinfo.getPort();
        }
    }

}
