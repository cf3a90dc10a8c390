/*
 * Describes the host device and platform to the app: its data and temp directories, OS details, a
 * per-device identifier and a default content zip path.
 */
namespace PocApplication
{
    public enum Platforms
    {
        Windows,
        WindowsCef,
        Android,
        Kindle,
        iOS,
        TEST,
        WindowsWV2
    }

    public interface IEnvironment
    {
        string DataDirectory { get; }
        string TempDirectory { get; }
        Platforms Platform { get; }
        string OsVersion { get; }
        string SystemInfo { get; }
        string UniqueIdentifier { get; }   // MAC address, IMEI, etc.

        string DefaultContentZipPath { get; }
        string Name { get; }
        string Model { get; }
    }
}
