/*
 * Looks up an icon for a file name by its extension: the text from the last dot names a registry
 * class, and that class's DefaultIcon entry gives an icon file and an index that ExtractIconEx
 * reads. GetLargeIcon and GetSmallIcon each run the whole lookup through GetIconImage, keep one
 * size and dispose the other. When a step finds nothing, the code falls back to an icon taken from
 * Shell32.dll by GetSysIcon. Names ending in ".exe" skip the registry and get another fixed
 * Shell32 index. No state is kept between calls, and each native handle is copied and destroyed
 * through OwnedIcon.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using Microsoft.Win32;

namespace TalteVel
{
    public class FileIconGetter
    {

        #region API
        [DllImport("Shell32.dll")]
        public static extern IntPtr ExtractIcon(int hInst, string FileName, int nIconIndex); //ExtractIcon API Define
        [DllImport("Shell32", CharSet = CharSet.Auto)]
        internal static extern int ExtractIconEx(    //ExtractIconEx API Define
            [MarshalAs(UnmanagedType.LPTStr)]
                string lpszFile,
            int nIconIndex,
            IntPtr[] phIconLarge,
            IntPtr[] phIconSmall,
            int nIcons);
        [DllImport("Kernel32.dll")]
        public static extern int GetModuleHandle( //GetModuleHandle API Define
            string lpModuleName
            );
        [DllImport("User32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon); //DestroyIcon API Define
        #endregion

        #region Library
        /// <summary>
        /// Overwrites whatever the reference held with index 0 of Shell32.dll, without disposing
        /// the previous Icon.
        /// </summary>
        private static void SetNoIcon(ref Icon icon)
        {
            icon = GetSysIcon(0);
        }
        /// <summary>
        /// Icon.FromHandle does not own the handle, so the Icon returned is a copy with a handle
        /// of its own and hDle is destroyed. A zero handle gives null.
        /// </summary>
        private static Icon OwnedIcon(IntPtr hDle)
        {
            if (hDle == IntPtr.Zero)
                return null;
            Icon Icn = (Icon)Icon.FromHandle(hDle).Clone();
            DestroyIcon(hDle);
            return Icn;
        }
        /// <summary>
        /// 拡張子に基づいたアイコンを取得する
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="largeIcon">大きいアイコン</param>
        /// <param name="smallIcon">小さいアイコン</param>
        private static void GetIconImage(string fileName, ref Icon largeIcon, ref Icon smallIcon)
        {
            // Every return path assigns both references, though GetSysIcon can still give null if
            // ExtractIcon returns no handle.
            int Idx;

            Idx = fileName.LastIndexOf(@".");
            if (Idx == -1)
            {
                SetNoIcon(ref smallIcon);
                SetNoIcon(ref largeIcon);
                return;
            }
            // Ext keeps the dot, so "report.txt" gives ".txt" and "archive.tar.gz" gives ".gz".
            // The ".exe" test is case-sensitive, so "SETUP.EXE" goes on to the registry lookup.
            string Ext = fileName.Remove(0, Idx);
            if (Ext == ".exe")
            {
                smallIcon = GetSysIcon(2);
                largeIcon = GetSysIcon(2);
                return;
            }

            // レジストリで拡張子を検索して、アイコンを取得。
            RegistryKey Extkey = Registry.ClassesRoot.OpenSubKey(Ext);
            if (Extkey == null)
            {
                SetNoIcon(ref smallIcon);
                SetNoIcon(ref largeIcon);
                return;
            }

            if (Extkey.GetValue("") == null)
            {
                Extkey.Close();
                SetNoIcon(ref smallIcon);
                SetNoIcon(ref largeIcon);
                return;
            }

            string FTypeStr = Extkey.GetValue("").ToString();
            Extkey.Close();

            // The string read from the extension key is used as the name of a second key under the
            // same root.
            Extkey = Registry.ClassesRoot.OpenSubKey(FTypeStr);
            if (Extkey == null)
            {
                SetNoIcon(ref smallIcon);
                SetNoIcon(ref largeIcon);
                return;
            }

            RegistryKey FTypeKey = Extkey;
            // The class key is closed only after its DefaultIcon subkey has been opened, because
            // the subkey is reached through it.
            Extkey = FTypeKey.OpenSubKey("DefaultIcon");
            FTypeKey.Close();
            if (Extkey == null)
            {
                SetNoIcon(ref smallIcon);
                SetNoIcon(ref largeIcon);
                return;
            }

            if (Extkey.GetValue("") == null)
            {
                Extkey.Close();
                SetNoIcon(ref smallIcon);
                SetNoIcon(ref largeIcon);
                return;
            }

            string IConStr = Extkey.GetValue("").ToString();
            Extkey.Close();
            // The string is split as "path,index", so "icons.dll,3" gives file "icons.dll" and
            // index 3. Parts after the second are ignored, and Convert.ToInt32 throws
            // FormatException if the second part is not a number.
            string[] Str = IConStr.Split(',');

            // One-element arrays are used because ExtractIconEx writes handles into the arrays it
            // receives, and with nIcons set to 1 it fills at most the first slot. Each slot starts
            // at zero, so a slot that is not filled reads as no handle.
            IntPtr[] hDle = new IntPtr[] { IntPtr.Zero };
            IntPtr[] hDleLarge = new IntPtr[] { IntPtr.Zero };

            if (Str.Length >= 2)
            {
                ExtractIconEx(Str[0], Convert.ToInt32(Str[1]), hDleLarge, hDle, 1);
                // The icons own copies of the handles from ExtractIconEx, which are destroyed. A
                // quoted path, or a file holding no icons, gives no handle: the generic icon then.
                smallIcon = OwnedIcon(hDle[0]);
                largeIcon = OwnedIcon(hDleLarge[0]);
                if (smallIcon == null)
                    SetNoIcon(ref smallIcon);
                if (largeIcon == null)
                    SetNoIcon(ref largeIcon);
            }
            else
            {
                // A string with no comma carries no index, so both sizes get the index 0 icon.
                smallIcon = GetSysIcon(0);
                largeIcon = GetSysIcon(0);
            }
        }


        /// <summary>
        /// Systemのアイコンを取得する
        /// </summary>
        /// <param name="icNo">アイコン番号</param>
        private static Icon GetSysIcon(int icNo)
        {
            IntPtr hDle;

            // Each call extracts a new handle, which OwnedIcon copies and destroys, so the caller
            // owns the returned Icon.
            hDle = ExtractIcon(GetModuleHandle(string.Empty), @"Shell32.dll", icNo);
            Icon Icn = OwnedIcon(hDle);

            return Icn;

        }
        #endregion

        /// <summary>
        /// 大きいアイコン
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>大アイコンが帰ってきます。</returns>
        public static Icon GetLargeIcon(string filename)
        {
            // The caller owns the returned Icon and must dispose it. It can be null if even the
            // fallback extraction gives no handle.
            Icon smallIconTmp = null;
            Icon largeIconTmp = null;
            GetIconImage(filename, ref largeIconTmp, ref smallIconTmp);
            smallIconTmp.Dispose();
            return largeIconTmp;
        }
        /// <summary>
        /// 小さいアイコン
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>小アイコンが帰ってきます。</returns>
        public static Icon GetSmallIcon(string filename)
        {
            // Works like GetLargeIcon but keeps the small icon and disposes the large one.
            Icon smallIconTmp = null;
            Icon largeIconTmp = null;
            GetIconImage(filename, ref largeIconTmp, ref smallIconTmp);
            largeIconTmp.Dispose();
            return smallIconTmp;
        }
    }
}
