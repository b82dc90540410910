/*
 * Returns the default local sync folder: for "OneDrive" its environment variable or home\OneDrive,
 * and for any other provider home\iCloudDrive.
 */
using System;
using System.IO;

// 雲端磁碟桌面同步程式在本機的預設同步資料夾。
internal static class CloudFolders
{
    public static string Detect(string provider)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (provider != "OneDrive") return Path.Combine(home, "iCloudDrive");
        string own = Environment.GetEnvironmentVariable("OneDrive");
        return string.IsNullOrEmpty(own) ? Path.Combine(home, "OneDrive") : own;
    }
}
