// Stand-in for Microsoft's DeviceIdManager helper (see README). The real helper registers a device with the
// Windows Live sign-in service; this one registers nothing over the network: it keeps the device's name and
// password in a file in the user's profile and hands them out as ClientCredentials.
using System;
using System.IO;
using System.ServiceModel.Description;

namespace Microsoft.Crm.Services.Utility
{
    public static class DeviceIdManager
    {
        private static string FileName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LiveDeviceID", "LiveDevice.txt"); }
        }

        public static ClientCredentials LoadOrRegisterDevice(string deviceName, string devicePassword)
        {
            return LoadDeviceCredentials() ?? register(deviceName, devicePassword);
        }

        public static ClientCredentials LoadDeviceCredentials()
        {
            if (!File.Exists(FileName))
            {
                return null;
            }

            string[] lines = File.ReadAllLines(FileName);

            return credentials(lines[0], lines[1]);
        }

        /// <summary>
        /// applicationId is ignored in this stub, unlike the real helper, which uses it to register
        /// the device.
        /// </summary>
        public static ClientCredentials RegisterDevice(Guid applicationId)
        {
            return register("device" + Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        }

        private static ClientCredentials register(string deviceName, string devicePassword)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllLines(FileName, new[] { deviceName, devicePassword });
            return credentials(deviceName, devicePassword);
        }

        private static ClientCredentials credentials(string deviceName, string devicePassword)
        {
            ClientCredentials deviceCredentials = new ClientCredentials();

            deviceCredentials.UserName.UserName = deviceName;
            deviceCredentials.UserName.Password = devicePassword;
            return deviceCredentials;
        }
    }
}
