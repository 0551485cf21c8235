/*
 * Manages .lnk shortcuts that point at the running executable, in the user's Startup folder to
 * switch autostart on or off and on the desktop. GetQuickFromFolder lists a folder's .lnk files
 * and keeps those whose target, read through a WshShell COM object by GetAppPathFromQuick, equals
 * the executable path. SetMeAutoStart and CreateDesktopQuick use that list to decide whether
 * CreateShortcut writes a new link or DeleteFile removes surplus ones. Find only prints what it
 * finds, for testing.
 */
using IWshRuntimeLibrary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Linq;
using System.IO;
using Environment = System.Environment;
using File = System.IO.File;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Media;

namespace ZENRILIN_Switch_Utility
{
    public class ClassRunApp
    {
        /// <summary>
        /// Becomes the link's file name, e.g. "&lt;folder&gt;\" + QuickName + ".lnk", for both the
        /// Startup and the desktop link.
        /// </summary>
        const string QuickName = "ZENRILIN Switch Utility";
        /// <summary>
        /// Written as the Description of the Startup link only; the desktop link gets its own text.
        /// </summary>
        string OName = "PELVONOR";

        /// <summary>
        /// 当前用户开机启动目录
        /// </summary>
        string systemStartPath => Environment.GetFolderPath(Environment.SpecialFolder.Startup);

        /// <summary>
        /// 当前程序带目录路径
        /// </summary>
        string appAllPath => Process.GetCurrentProcess().MainModule.FileName;

        /// <summary>
        /// 当前系统桌面路径
        /// </summary>
        string desktopPath => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>
        /// 测试用代码
        /// </summary>
        public void Find()
        {
            // Prints each Startup link that targets this executable, its target path and its
            // window style.
            foreach (string pth1 in GetQuickFromFolder(systemStartPath, appAllPath))
            {
                Console.WriteLine(pth1);
                Console.WriteLine(GetAppPathFromQuick(pth1));

                // Each loop pass creates a new shell object from the CLSID, as GetAppPathFromQuick
                // and CreateShortcut also do.
                var sD = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                WshShell shell = (WshShell)Activator.CreateInstance(sD);
                Console.WriteLine(((IWshShortcut)shell.CreateShortcut(pth1)).WindowStyle);
            }

            // Prints, for every command-line argument, whether it contains "autostart".
            foreach (string s in Environment.GetCommandLineArgs())
            {
                Console.WriteLine(s.Contains("autostart"));
            }
        }

        /// <summary>
        /// Set the application's auto run start status(设置本程序自启动状态)
        /// </summary>
        /// <param name="onOff">Auto start status</param>
        public void SetMeAutoStart(bool onOff = true)
        {
            if (onOff)
            {
                List<string> pths = GetQuickFromFolder(systemStartPath, appAllPath);

                // Keeps the first match in Directory.GetFiles order and deletes the rest, so three
                // matching links leave one; exactly one match leaves the folder as it is.
                if (pths.Count >= 2)
                {
                    for (int i = 1; i < pths.Count; i++)
                    {
                        DeleteFile(pths[i]);
                    }
                }
                else if (pths.Count < 1)
                {
                    // No link targets this executable yet, so one is written; CreateShortcut
                    // reports failure by returning false, and that result is not checked here.
                    CreateShortcut(systemStartPath, QuickName, appAllPath, OName);
                }
            }
            else
            {
                List<string> pths = GetQuickFromFolder(systemStartPath, appAllPath);

                // Turning autostart off removes every link that targets this executable, whatever
                // its file name.
                if (pths.Count > 0)
                {
                    for (int i = 0; i < pths.Count; i++)
                    {
                        DeleteFile(pths[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Create .Net shortcuts(创建.Net快捷方式)
        /// </summary>
        /// <param name="directory">The path which the quick want to create.(快捷方式需要创建的路径)</param>
        /// <param name="shortcutName">The quick name(快捷方式的名字)</param>
        /// <param name="targetPath">The app path.(快捷方式指向的路径)</param>
        /// <param name="description">quick description(快捷方式的描述)</param>
        /// <param name="iconLocation">The app path.(快捷方式的路径地址)</param>
        /// <returns>Return is successfully created(返回是否创建成功)</returns>
        private bool CreateShortcut(string directory, string shortcutName, string targetPath, string description = null, string iconLocation = null)
        {
            try
            {
                // Create directory if it doesn't exist
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // The link name gets the .lnk extension and is placed directly in the given
                // directory.
                string shortcutPath = Path.Combine(directory, string.Format("{0}.lnk", shortcutName));
                
                var sD = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                WshShell shell = (WshShell)Activator.CreateInstance(sD);
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);//创建快捷方式对象，CreateShortcut方法需要传入的目线是快捷方式所指向的路径
                shortcut.TargetPath = targetPath;
                // The working directory is the executable's own folder, so relative paths resolve
                // there when the app starts from the link.
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                shortcut.WindowStyle = 1; // 窗口样式1正常大小打开，3最大化打开,7最小化打开
                shortcut.Description = description;
                // An empty or whitespace iconLocation falls back to the target executable's icon;
                // both callers in this class pass none.
                shortcut.IconLocation = string.IsNullOrWhiteSpace(iconLocation) ? targetPath : iconLocation;
                shortcut.Save();
                return true;
            }
            catch (Exception)
            {
            }
            // Any exception from directory creation, COM activation or Save ends here, and the
            // caller sees false.
            return false;
        }

        /// <summary>
        /// 根据目录获取快捷方式
        /// </summary>
        /// <param name="directory">快捷方式所在目录</param>
        /// <param name="targetPath">快捷方式指向的应用程序路径</param>
        /// <returns></returns>
        private List<string> GetQuickFromFolder(string directory, string targetPath)
        {
            List<string> pths = new List<string>();
            pths.Clear();

            // Throws when the directory does not exist.
            string[] files = Directory.GetFiles(directory, "*.lnk");
            // Directory.GetFiles gives an empty array for a folder without links, so an empty list
            // comes back.
            if (files==null || files.Length < 1)
            {
                return pths;
            }

            for (int i = 0; i < files.Length; i++)
            {
                // Plain string equality: a link whose stored target differs only in letter case or
                // path form from the executable path is not counted.
                if (GetAppPathFromQuick(files[i]) == targetPath)
                {
                    pths.Add(files[i]);
                }
            }
            return pths;
        }

        /// <summary>
        /// 快速获取快捷方式指向的应用程序路径
        /// </summary>
        /// <param name="shortcutPath">快捷方式路径</param>
        /// <returns></returns>
        private string GetAppPathFromQuick(string shortcutPath)
        {
            // A missing file yields an empty string, which never equals the executable path
            // compared against in GetQuickFromFolder.
            if (File.Exists(shortcutPath))
            {
                var sD = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                WshShell shell = (WshShell)Activator.CreateInstance(sD);
                return ((IWshShortcut)shell.CreateShortcut(shortcutPath)).TargetPath;
            }
            return "";
        }

        /// <summary>
        /// Delete the file or folder(删除文件或文件夹)
        /// </summary>
        /// <param name="path"></param>
        private void DeleteFile(string path)
        {
            // Paths arrive from Directory.GetFiles through GetQuickFromFolder, so they are files;
            // File.GetAttributes throws if the path has disappeared meanwhile.
            if (File.GetAttributes(path) == FileAttributes.Directory)
            {
                Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }

        /// <summary>
        ///  Create the application desktop shortcut(创建本程序的桌面快捷方式)
        /// </summary>
        public void CreateDesktopQuick(string desktopPath="", string quickName="", string appPath="")
        {
            // Null or empty arguments fall back to the user's desktop folder, QuickName and the
            // running executable.
            if (string.IsNullOrEmpty(desktopPath)) desktopPath = this.desktopPath;
            if (string.IsNullOrEmpty(quickName)) quickName = QuickName;
            if (string.IsNullOrEmpty(appPath)) appPath = appAllPath;
            // A link is created only when none in the folder already targets appPath, so repeated
            // calls add no duplicates, and an existing link under another name also counts.
            if (GetQuickFromFolder(desktopPath, appPath).Count < 1)
            {
                CreateShortcut(desktopPath, quickName, appPath, "软件描述");
            }
        }
    }
}
