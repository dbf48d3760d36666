using System;

namespace TorreRel.Databases
{
    [Flags]
    public enum ColumnFlags
    {
        None = 0,
        PrimaryKey = 1,
        NotNull = 2,
        AutoIncrement = 4
    }

    /// <summary>
    /// What creating a table or database does when the name is taken: Skip keeps the existing
    /// one, Replace drops it first, Rename uses the first free name_0 ... name_99.
    /// </summary>
    public enum CreationParameters
    {
        Skip,
        Replace,
        Rename
    }

    public enum CacheDepth
    {
    }

    public enum CacheHandling
    {
    }

    [System.Diagnostics.Contracts.ContractClassFor(typeof(DatabaseManagerBase))]
    internal abstract class DatabaseManagerContract : DatabaseManagerBase
    {
    }
}
