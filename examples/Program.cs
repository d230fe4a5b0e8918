/*
 * Runs one job of s19FileUpgrade against a device (or the device stand-in) and prints every status
 * report and the job's result.
 * Usage: <job> [file id, for close] <file> <ip> <port> <slave id> <device type>
 * Jobs: upgrade, version, devversion, close, reset, package, types (types takes no other argument).
 */
using System;
using fwupgrade;

namespace fwupgrade.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string job = args[0];
            if (job == "types")
            {
                Console.WriteLine(string.Join(", ", s19FileUpgrade.GetAllDeviceType()));
                return;
            }
            int k = job == "close" ? 2 : 1;
            s19FileUpgrade upgrade = new s19FileUpgrade(args[k], args[k + 1], UInt32.Parse(args[k + 2]), byte.Parse(args[k + 3]),
                Enum.Parse<TFS_DEVICE_ADDRESS>(args[k + 4]));
            upgrade.SetCallback(PrintStatus);
            string version;
            bool sanity;
            switch (job)
            {
                case "upgrade":
                    Console.WriteLine("Result: " + upgrade.upgradefw());
                    break;
                case "version":
                    Console.WriteLine("File version: " + upgrade.Gets19FileVersion());
                    break;
                case "devversion":
                    bool read = upgrade.GetDeviceFirmwareVersion(out version, out sanity);
                    Console.WriteLine("Result: " + read + ", version: " + version + ", sanity: " + sanity);
                    break;
                case "close":
                    Console.WriteLine("Result: " + upgrade.CloseFile(int.Parse(args[1])));
                    break;
                case "reset":
                    upgrade.SendDeviceReset();
                    break;
                case "package":
                    Console.WriteLine("Result: " + upgrade.ProcessDeliveryPackage());
                    break;
                default:
                    Console.WriteLine("Unknown job: " + job);
                    break;
            }
        }

        private static void PrintStatus(object val)
        {
            S19UpgradeStatus stat = (S19UpgradeStatus)val;
            Console.WriteLine(stat.UpgradeStatus + " " + stat.PercentageCompleted + " " + stat.ErrorMessage);
        }
    }
}
