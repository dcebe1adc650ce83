/*
 * Bit flags for license fields. AllFields ORs all five flags together, giving 31.
 */
namespace MainAgent.SnmpLayer
{
    enum LicenseFields
    {
        PrimaryIP = 1,
        ServerPort = 2,
        Username = 4,
        Password = 8,
        Enable = 16,
        AllFields = PrimaryIP | ServerPort | Username | Password | Enable
    }
}
