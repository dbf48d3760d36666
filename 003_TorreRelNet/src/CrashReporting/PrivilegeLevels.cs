namespace TorreRel.Net.CrashReporting
{
    /// <summary>
    /// The rights of the user a crash report comes from.
    /// </summary>
    public enum PrivilegeLevels
    {
        Administrator,
        Regular,
        Guest,
        Unknown
    }
}
