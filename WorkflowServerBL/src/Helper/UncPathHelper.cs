/*
 * Turns a path on a mapped network drive into its UNC form, and tells whether a path lies on such
 * a drive. Both methods take the text up to and including the first colon as the drive, so
 * "Z:\data\a.txt" gives "Z:". A path without a colon gives an empty drive, so it is returned
 * unchanged or reported as not mapped.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Cobra.Common;

namespace WorkflowServerBL.Helper
{
    public class UncPathHelper
    {
        [DllImport("mpr.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int WNetGetConnection(
           [MarshalAs(UnmanagedType.LPTStr)] string localName,
           [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
           ref int length);

        public static string GetUncFileName(string fileName)
        {
            var uncFileName = fileName;

            var disk = fileName.Substring(0, fileName.IndexOf(":", StringComparison.Ordinal) + 1);
            if (!string.IsNullOrEmpty(disk))
            {
                var driveInfo = new DriveInfo(disk);
                if (driveInfo.DriveType == DriveType.Network)
                {
                    // WNetGetConnection writes the remote name here, and length passes the buffer
                    // size in characters. A result of zero means success; any other result is
                    // logged and the path is returned unchanged.
                    var remoteName = new StringBuilder(259);
                    var length = remoteName.Capacity;
                    var result = WNetGetConnection(disk, remoteName, ref length);
                    if (result == 0)
                    {
                        uncFileName = fileName.Replace(disk, remoteName.ToString());
                    }
                    else
                        CobraMain.Logger.Error("Failed with error :" + result);
                }
            }
            return uncFileName;
        }

        public static bool IsMappedNetworkDrivePath(string path)
        {
            var disk = path.Substring(0, path.IndexOf(":", StringComparison.Ordinal) + 1);
            if (!string.IsNullOrEmpty(disk))
            {
                var driveInfo = new DriveInfo(disk);
                return driveInfo.DriveType == DriveType.Network;
            }
            return false;
        }
    }
}
