/*
 * On Linux, the constructor polls the blkid device list every five seconds. When the list grows,
 * it mounts the first newly listed device at a fixed media directory and stops watching. The
 * constructor returns only after that mount, or when no new entry can be found. On other platforms
 * it returns at once. Each line of blkid output is treated as one device.
 */
using System.Runtime.InteropServices;
using CimClient.Core.Shared;
using NLog;
using Directory = System.IO.Directory;

namespace CimClient.Core.UsbConfig;

public class DeviceWatcher
{
    public DeviceWatcher()
    {
        LinuxDeviceWatcher();
    }

    private void LinuxDeviceWatcher()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return;
        var drives = ListDevices();

        _logger.Log(LogLevel.Debug, string.Join(",", drives));
        
        // Only growth of the list counts. If a device is removed, the shorter list becomes the new
        // baseline, so plugging it back in is seen as new.
        while (true)
        {
            Thread.Sleep(5000);
            var newDrives = ListDevices();
            
            _logger.Log(LogLevel.Debug, string.Join(",", newDrives));

            //if new usb shows up
            if (newDrives.Length > drives.Length)
            {
                // Picks the first line that is not in the previous snapshot. If several devices
                // appear in one poll, only this one is mounted.
                var newDrive = newDrives.FirstOrDefault(nd => !drives.Contains(nd));
                
                _logger.Log(LogLevel.Debug, "New Drive: " + newDrive);

                if (string.IsNullOrEmpty(newDrive))
                    return;
                //Mount USB to media directory
                CreateMountDirectory();
                // The device path is the text before the first colon. For a line such as
                // "/dev/sdb1: UUID=...", this gives "/dev/sdb1".
                var newDrivePath = newDrive.Substring(0, newDrive.IndexOf(':'));
                
                _logger.Log(LogLevel.Debug, "New drive path: " + newDrivePath);
                MountDrive(newDrivePath);
                
                _logger.Log(LogLevel.Debug, "Mounted: " + newDrivePath + " on " + LinuxMediaMountPath);
                
                return;
            }

            drives = newDrives;
        }
    }
    
    
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private const string LinuxMediaMountPath = $"/media/artemis-cim-client-usb";

    private static string[] ListDevices()
    {
        var output = Utils.RunLinuxCommand("blkid");

        // A null command result gives an empty list, so the first later non-empty output counts as
        // growth.
        return output?.Split("\n") ?? Array.Empty<string>();
    }

    private static void CreateMountDirectory()
    {
        if (Directory.Exists(LinuxMediaMountPath))
            return;
        Directory.CreateDirectory(LinuxMediaMountPath);
    }
    
    private static void MountDrive(string drivePath)
    {
        if (string.IsNullOrEmpty(drivePath))
            return;
        // Whatever is mounted on the media directory is unmounted first, so the new drive takes
        // its place.
        UnmountDrive();

        Utils.RunLinuxCommand("mount", drivePath + $" {LinuxMediaMountPath}");
    }

    private static void UnmountDrive()
    {
        Utils.RunLinuxCommand("umount", LinuxMediaMountPath);
    }
}
