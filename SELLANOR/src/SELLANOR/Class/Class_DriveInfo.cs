/*
 * Lists the machine's drives and works out a used-space percentage for one chosen drive. Update
 * refreshes allDrives and sets DrivesLength. GetNo compares its index against DrivesLength, so it
 * returns null until Update has run, because the constructor fills allDrives but leaves
 * DrivesLength at 0. GetNo stores the chosen drive in DriveNow and sets Name and Load, with Load
 * set to 0 when the drive is not ready or its sizes cannot be read.
 */
using System;
using System.IO;

namespace SELLANOR.Class
{
    public class Class_DriveInfo
    {
        public DriveInfo[] allDrives;
        public DriveInfo DriveNow;
        public int DrivesLength;

        public Class_DriveInfo()
        {
            allDrives = DriveInfo.GetDrives();
        }

        public int Update()
        {
            allDrives = DriveInfo.GetDrives();

            DrivesLength = allDrives.Length;

            return DrivesLength;
        }

        /// <summary>
        /// Returns null and clears DriveNow when n is at or past the count from the last Update.
        /// </summary>
        public DriveInfo GetNo(int n)
        {

            if (n >= DrivesLength)
            {
                DriveNow = null;
                return DriveNow;
            }
            DriveNow = allDrives[n];
            Name = DriveNow.Name;
            // A drive that is not ready keeps its Name, but Load is set to 0 without its sizes
            // being queried.
            if (!DriveNow.IsReady)
            {
                Load = 0;
                return DriveNow;
            }

            try { 
                double a = DriveNow.AvailableFreeSpace / 1024.0;
                double b = DriveNow.TotalSize / 1024.0;
                // Load is the used percentage, rounded: 25 GB free of 100 GB gives 100 - 25 = 75.
                // Dividing both sizes by 1024 leaves the ratio unchanged. If TotalSize is 0 the
                // ratio is NaN, Convert.ToInt32 throws, and the general catch sets Load to 0.
                Load = Convert.ToInt32(100 - ((a / b) * 100));
            }
            catch (IOException ex)
            {
                Console.WriteLine($"IOException when accessing drive {DriveNow.Name}: {ex.Message}");
                Load = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unexpected error when accessing drive {DriveNow.Name}: {ex.Message}");
                Load = 0;
            }

            return DriveNow;
        }
        /// <summary>
        /// Same as GetNo without the IsReady check; any exception from reading a drive's sizes is
        /// caught and Load becomes 0.
        /// </summary>
        public DriveInfo GetNo_0(int n)
        {

            if (n >= DrivesLength)
            {
                DriveNow = null;
                return DriveNow;
            }
            DriveNow = allDrives[n];
            Name = DriveNow.Name;
            try
            {
                double a = DriveNow.AvailableFreeSpace / 1024.0;
                double b = DriveNow.TotalSize / 1024.0;
                Load = Convert.ToInt32(100 - ((a / b) * 100));
            }
            catch
            {
                Load = 0;
                return DriveNow;
            }
            
            return DriveNow;
        }

        public string Name { get; set; }
        public int Load { get; set; }
        public double AvailableFreeSpace_Value { get; set; }
        public double TotalSize_Value { get; set; }
        public string AvailableFreeSpace_Unit { get; set; }
        public string TotalSize_Unit { get; set; }


        /// <summary>
        /// Divides by 1024 until the value drops below 1024, for at most five divisions, and
        /// returns only the scaled number. For example, 5,368,709,120 gives 5,242,880, then 5,120,
        /// then 5.0. Inputs below 1024 come back unchanged.
        /// </summary>
        public static double FormatBytes(long bytes, bool useUnit = false)
        {
            string[] Suffix = { " B", " kB", " MB", " GB", " TB" };
            double convMB = bytes;
            // bytes shrinks by whole divisions to control the loop, while convMB keeps the
            // fraction from the last step, so 1536 returns 1.5.
            for (int i = 0; i < Suffix.Length && bytes >= 1024; i++, bytes /= 1024)
            {
                convMB = (bytes / 1024.0);
            }
            return convMB;
        }
    }
}
