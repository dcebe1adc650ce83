/*
 * Response-side types for network adapters and system state: adapter roles, availability and
 * connection status codes stored as ushort, certificate signing outcomes where -1 marks Unknown,
 * SBA system generations, and a contract for objects carrying a text report. Because every member
 * has an explicit number, reordering members keeps their values. Availability starts at 1 while
 * NetConnectionStatus starts at 0, so a zero Availability has no named member.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public enum AdapterType
    {
        Unknown = 0,
        Internal = 1,
        InternalPrivate = 2,
        InternalPhysical = 3,
        External = 4
    }

    public enum Availability : ushort
    {
        Other = 1,
        Unknown = 2,
        Running = 3,
        Warning = 4,
        InTest = 5,
        NotApplicable = 6,
        PowerOff = 7,
        OffLine = 8,
        OffDuty = 9,
        Degraded = 10,
        NotInstalled = 11,
        InstallError = 12,
        PowerSaveUnknown = 13,
        PowerSaveLowPowerMode = 14,
        PowerSaveStandby = 15,
        PowerCycle = 16,
        PowerSaveWarning = 17
    }

    public enum CertificateSignResult
    {
        Unknown = -1,
        Incomplete = 0,
        Error = 1,
        Denied = 2,
        Issued = 3,
        IssuedOutOfBand = 4,
        UnderSubmission = 5,
        Revoked = 6
    }

    internal interface IHasReport
    {
        string Report { get; set; }
    }

    public enum NetConnectionStatus : ushort
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
        HardwareNotPresent = 4,
        HardwareDisabled = 5,
        HardwareMalfunction = 6,
        MediaDisconnected = 7,
        Authenticating = 8,
        AuthenticationSucceeded = 9,
        AuthenticationFailed = 10,
        InvalidAddress = 11,
        CredentialsRequired = 12
    }

    public enum SbaSystemType
    {
        Unknown = 0,
        LyncServer2008 = 1,
        LyncServer2013 = 2,
        SkypeForBusiness2015 = 3
    }
}
