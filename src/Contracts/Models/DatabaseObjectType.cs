/*
 * Lists the kinds of database objects, each with an explicit value from 0 to 51.
 * ISchemaMigrationObjectInfo.ObjectType uses this type, and it is the key of the selected-object
 * dictionaries that the ISchemaMigrationWorkflow overloads take.
 */
namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// This enumeration defines the types of the database objects
    /// </summary>
    public enum DatabaseObjectType
    {
        /// <summary>
        /// Unknown is zero, the default of the enum, so a field that was never set reads as
        /// Unknown.
        /// </summary>
        Unknown = 0,
        AdHocQuery = 1,
        ApplicationRole = 2,
        Collation = 3,
        CollectionSet = 4,
        Column = 5,
        DatabaseDdlTrigger = 6,
        DatabaseMail = 7,
        DatabaseRole = 8,
        Database = 9,
        Default = 10,
        ExtendedStoredProcedure = 11,
        File = 12,
        Filegroup = 13,
        FileTable = 14,
        FullTextCatalog = 15,
        InlineFunction = 16,
        Instance = 17,
        Job = 18,
        JobStep = 19,
        Login = 20,
        Log = 21,
        MaintenancePlan = 22,
        Message = 23,
        Policy = 24,
        PlanGuide = 25,
        ReplicationFilterProcedure = 26,
        Route = 27,
        Rule = 28,
        ScalarFunction = 29,
        Schema = 30,
        Sequence = 31,
        ServerAudit = 32,
        ServerCredential = 33,
        ServerTrigger = 34,
        ServiceQueue = 35,
        SqlAssembly = 36,
        StoredProcedure = 37,
        Synonym = 38,
        Table = 39,
        TableFunction = 40,
        TraceFlag = 41,
        UserDefinedAggregate = 42,
        UserDefinedDataType = 43,
        UserDefinedFunction = 44,
        UserDefinedTableType = 45,
        UserDefinedType = 46,
        User = 47,
        View = 48,
        XmlSchemaCollection = 49,
        ExtendedEvents = 50,
        /// <summary>
        /// Every member is numbered by hand, so a new member must be given its own unused number
        /// instead of relying on automatic numbering.
        /// </summary>
        NativelyCompiledModule = 51
    }
}
