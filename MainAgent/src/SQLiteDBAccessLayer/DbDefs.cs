namespace MainAgent.SQLiteDBAccessLayer
{
    /// <summary>
    /// Names of the rows of the Settings table that more than one part reads or writes.
    /// </summary>
    public static class DbDefs
    {
        public const string SystemNameKey = "SystemName";
        public const string LocationKey = "Location";
        public const string LoginUrlKey = "LoginUrl";
        public const string AssignedIpKey = "AssignedIp";
        public const string ProductTypeKey = "ProductType";
        public const string ProductVerKey = "ProductVer";
        public const string SerialNumberKey = "SerialNumber";
        public const string SbcUserKey = "SbcUser";
        public const string SbcPasswordKey = "SbcPassword";
    }
}
