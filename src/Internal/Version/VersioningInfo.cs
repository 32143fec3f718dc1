namespace RennoVex.Internal.Version
{
    /// <summary>
    /// The Get Versioning (00/02) reply:
    /// [recordVersion, model, hardware, mainAppVersion, mainAppRevision, bootloader, orbBasic, macro, apiMajor, apiMinor]
    /// </summary>
    public class VersioningInfo
    {
        public const int Length = 10;

        public VersioningInfo(byte[] data)
        {
            ModelNumber = data[1];
            MainSytavanApp = new MajorMinorVersion(data[3], data[4]);
            FirmwareRevision = MainSytavanApp;
        }

        public byte ModelNumber { get; private set; }

        public MajorMinorVersion MainSytavanApp { get; private set; }

        public MajorMinorVersion FirmwareRevision { get; private set; }
    }
}
