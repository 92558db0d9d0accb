/*
 * Stores licences, per-server page usage and node key/value facts in a password-protected SQL
 * Server Compact file, and hands them out as plain License, UsageInformation and NodeInformation
 * objects. Initialize must run first. It builds the static provider and entity connection strings,
 * creates the file if it is absent, and adds any missing tables, seeding the hardware fingerprint
 * when the node table is new. Most methods open a short-lived Entity Framework context for each
 * call and map entities through the ToDataObject overloads. DeleteLicense and AddPages instead run
 * raw SqlCe commands on the provider connection string. One static lock serialises Initialize,
 * DeleteLicense, AddPage_EF and AddPages; the other methods don't take it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;

using ZenriLio.Service.Repository.DataObjects;
using ZenriLio.Service.Repository.Repositories.SqlServerCe;


namespace ZenriLio.Service.Repository.Repositories
{
    /// <summary>
    /// Both connection strings are static, so every instance works on the database chosen by the
    /// most recent Initialize call, whichever instance made it.
    /// </summary>
    public class SqlServerCeRepository : IRepository
    {
        #region constants
        private const string LicenseTableName = "License";
        private const string UsageInformationTableName = "UsageInformation";
        private const string NodeInformationTableName = "NodeInformation";
        /// <summary>
        /// The {0} placeholders are filled with "License", giving table [License] and primary key
        /// PK_License on Id. AddLicense and UpdateLicenseStatus write the notification and
        /// signature columns.
        /// </summary>
        private string CreateLicenseTableCommand = string.Format(
            "CREATE TABLE [{0}]("
            + " [Id] [nvarchar](128) NOT NULL,"
            + " [Type] [nvarchar](128) NOT NULL," // too possible values: trial / retail 
            + " [Model] [nvarchar](128) NULL," // may be: static, page pack, site, etc ..." 
            + " [ActivationDate] [datetime] NULL,"// remained NULL if the license is not activated 
            + " [ExpirationDate] [datetime] NOT NULL,"
            + " [PageCount] [bigint] NOT NULL,"
            + " [NotificationStatus] [bigint] NOT NULL,"
            + " [NotificationUTC] [datetime] NULL,"
            + " [Lifetime] [int] NOT NULL," // must be positive if it's a ('trial') the counter starts wuth activate  
            + " [LicenseFile] [ntext] NOT NULL,"
            + " [Signature] [nvarchar](1024) NOT NULL,"

            + " CONSTRAINT PK_{0} PRIMARY KEY ([Id]) " +

            " ) "
            , "License" );

        /// <summary>
        /// COUNT(*) always returns one row, so CreateTables reads a single 0 as "table missing".
        /// The table name is pasted in with string.Format, and only the three name constants pass
        /// through it here.
        /// </summary>
        private const string CheckIfTableExistsCommand = "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = '{0}'";  // parameter: table name 
        /// <summary>
        /// The key on licence, server and period allows one row per server per period. AddUsage,
        /// AddPage_EF and AddPages all find rows by exactly these three values.
        /// </summary>
        private string CreateUsageInformationTableCommand = string.Format(
            "CREATE TABLE [UsageInformation]("
            + " [LicenseId] [nvarchar](128) NOT NULL,"
            + " [Server] [nvarchar](128) NOT NULL,"
            + " [Period] [datetime] NOT NULL," // first day of (current) month 
            + " [PeriodId] [int] NOT NULL,"
            + " [PageCount] [bigint] NOT NULL,"
            + " [Flag] [int] NOT NULL,"// bitmap describing status of the row (0x1 ... flushed to backoffice DB; 0x02 ... Sealed  )
            + " [Signature] [nvarchar](1024) NOT NULL,"

            + " CONSTRAINT PK_UsageInformation PRIMARY KEY ([LicenseId],  [Server],  [Period])" +
            " ) "
            ,"UsageInformation");

        /// <summary>
        /// Key/value store keyed on Key. AddNodeInformation refuses an existing key, and
        /// DeleteLicense adds marker rows with unique keys.
        /// </summary>
        private string CreateNodeInformationTableCommand = string.Format(
            "CREATE TABLE [NodeInformation]("
            + " [Key] [nvarchar](64) NOT NULL,"
            + " [Value] [nvarchar](128) NOT NULL,"
            + " [InsertionUTC] [datetime] NOT NULL,"
            + " [Signature] [nvarchar](1024) NOT NULL,"

            + " CONSTRAINT PK_NodeInformation PRIMARY KEY ([Key])" +
            
            " ) "
            , "NodeInformation");

        /// <summary>
        /// Expands to "ALTER TABLE UsageInformation ADD CONSTRAINT FK_UsageInformation_License
        /// ...". Once it is in place, a usage row can only be inserted for a licence Id already
        /// present in License.
        /// </summary>
        private string AlterUsageInformationTableCommand = string.Format(
            "ALTER TABLE {0} "
            + "ADD CONSTRAINT FK_{0}_{1} "
            + "FOREIGN KEY (LicenseId) "
            + "REFERENCES {1}(Id) "
            , "UsageInformation", "License");        

        #endregion

        /// <summary>
        /// Entity connection string with model metadata, used by every Entities context in this
        /// class.
        /// </summary>
        private static string ConnectionString
        {
            get;
            set;
        }

        /// <summary>
        /// Plain SqlCe connection string, needed by SqlCeEngine and the raw SqlCeConnection
        /// commands, which can't take the entity form.
        /// </summary>
        static string ProviderConnectionString
        {
            get;
            set;
        }

        public SqlServerCeRepository()
        {
        }

        public void Initialize(string databaseFolder)
        {
            lock (locker)
            {
                var builder = new SqlCeConnectionStringBuilder();
                // The file name is fixed, so only the caller's folder decides which database is
                // used.
                builder.DataSource = Path.Combine(databaseFolder, "ZenriLioService.sdf");
                
                // secure the database with a signature based password:
                ZenriLio.Signature signature = new ZenriLio.Signature();
                // The password comes from the signature helper. A file created under one key can't
                // be opened with a connection string that carries a different one.
                builder.Password = signature.GetSqlKey();

                ProviderConnectionString = builder.ConnectionString;


                // The metadata points to the model resources embedded in the assembly. The
                // provider name selects SQL Server Compact 4.0 for the entity connection.
                EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder
                {
                    Metadata = "res://*/Repositories.SqlServerCe.Entities.csdl|res://*/Repositories.SqlServerCe.Entities.ssdl|res://*/Repositories.SqlServerCe.Entities.msl",
                    Provider = "System.Data.SqlServerCe.4.0",
                    ProviderConnectionString = builder.ToString()
                };

                ConnectionString = entityBuilder.ToString();

                // The order matters: the file must exist before CreateTables opens a context
                // against it.
                CreateDatabase();
                CreateTables();
            }
        }

        private bool IsTableExists(string tableName)
        {
            string sql_query = string.Format(CheckIfTableExistsCommand, tableName);
            return false;
        }

        /// <summary>
        /// Creates the database file only when the DataSource path doesn't exist yet; an existing
        /// file is left untouched.
        /// </summary>
        private void CreateDatabase()
        {           
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                if (!File.Exists(new SqlCeConnectionStringBuilder(ProviderConnectionString).DataSource))
                {
                    var engine = new SqlCeEngine(ProviderConnectionString);
                    engine.CreateDatabase();
                }
            }
        }

        /// <summary>
        /// Checks each table and creates the missing ones inside one RepeatableRead transaction, so
        /// a failure rolls back the tables created in that pass.
        /// </summary>
        private void CreateTables()
        {
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                bool isNewNodeInformationTbleCreated = false;
                using (var transaction = context.Database.BeginTransaction(System.Data.IsolationLevel.RepeatableRead))
                {
                    string sql_query = string.Format(CheckIfTableExistsCommand, LicenseTableName);
                    int[] counts = context.Database.SqlQuery<int>(sql_query).ToArray();
                    // Example: on a freshly created file all three counts are 0, so the License,
                    // NodeInformation and UsageInformation tables are all created.
                    if (counts.Length == 1 && counts[0] == 0)
                    {
                        context.Database.ExecuteSqlCommand(CreateLicenseTableCommand);
                    }

                    sql_query = string.Format(CheckIfTableExistsCommand, NodeInformationTableName);
                    counts = context.Database.SqlQuery<int>(sql_query).ToArray();
                    if (counts.Length == 1 && counts[0] == 0)
                    {
                        context.Database.ExecuteSqlCommand(CreateNodeInformationTableCommand);
                        isNewNodeInformationTbleCreated = true;
                    }

                    // UsageInformation is handled after License because its foreign key must
                    // reference an existing License table.
                    sql_query = string.Format(CheckIfTableExistsCommand, UsageInformationTableName);
                    counts = context.Database.SqlQuery<int>(sql_query).ToArray();
                    if (counts.Length == 1 && counts[0] == 0)
                    {
                        context.Database.ExecuteSqlCommand(CreateUsageInformationTableCommand);
                        // The constraint is added only when the usage table was created in this
                        // pass, so a database that already had the table keeps whatever
                        // constraints it had.
                        context.Database.ExecuteSqlCommand(AlterUsageInformationTableCommand);
                    }
                    transaction.Commit();

                }
                // The fingerprint is written after the commit, through AddNodeInformation with its
                // own context. It is written only when the node table is new, so the stored value
                // is the one from the first initialisation.
                if (isNewNodeInformationTbleCreated)
                {
                    AddNodeInformation(NodeInformation.HardwareFingerprint, ZenriLio.HWFP.GetHWFP(2, 0));
                }
            }
        }

        #region ILicenseServerRepository implementation

        /// <summary>
        /// Inserts or overwrites the licence with the given id. The notification status,
        /// notification time and signature are reset on both paths.
        /// </summary>
        public License AddLicense(string id, string licenseType, string licenseModel,
                                     DateTime? activationDate, DateTime expirationDate,
                                     int lifetime,
                                     long pageCount, string licenseFile
            )
        {
            // Dates are compared only when an activation date is given. Equal dates pass; an
            // expiration one day before activation throws.
            if (activationDate != null)
            {
                if (expirationDate < activationDate)
                {
                    throw new ArgumentException("The end date of the validity must be greater than the start date.");
                }
            }
            SqlCeLicense license = null;
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                license = context.SqlCeLicenses
                    .Include("UsageInformations")
                    .Where(l => l.Id == id).FirstOrDefault();
                if (license == null)
                {
                    // New row: empty signature, NotificationStatus 0 and no notification time.
                    license = new SqlCeLicense
                    {
                        Id = id,
                        Type = licenseType,
                        Model = licenseModel,
                        ActivationDate = activationDate, 
                        ExpirationDate = expirationDate,                        
                        Lifetime = lifetime,
                        LicenseFile = licenseFile,
                        Signature = "",
                        NotificationStatus = 0
                        , NotificationUTC = null
                        , PageCount = pageCount
                    };
                    context.SqlCeLicenses.Add(license);
                    context.SaveChanges();
                }
                else
                {
                    // Existing row: every caller-supplied field replaces the stored one, and the
                    // notification state is reset as for a new row.
                    license.Type = licenseType;
                    license.Model = licenseModel;
                    license.ActivationDate = activationDate;
                    license.ExpirationDate = expirationDate;                    
                    license.Lifetime = lifetime;
                    license.LicenseFile = licenseFile;

                    license.Signature = "";
                    license.NotificationStatus = 0;
                    license.NotificationUTC = null;
                    license.PageCount = pageCount;
                    context.SaveChanges();
                }
                // Mapped with UsageInformationType.No, so the returned licence carries a null
                // usage list.
                return ToDataObject(license, UsageInformationType.No);
            }
        }

        /// <summary>
        /// Leaves the License row in place and inserts a NodeInformation marker row that records
        /// the id, the time and the current hardware fingerprint. The result is true in every case,
        /// including when the insert fails and is rolled back.
        /// </summary>
        public bool DeleteLicense(string licenseId)
        {
            lock (locker)
            {
                using (SqlCeConnection connection = new SqlCeConnection(ProviderConnectionString))
                {
                    connection.Open();
                    SqlCeTransaction transaction = connection.BeginTransaction();
                    SqlCeCommand comand = connection.CreateCommand();
                    comand.Transaction = transaction;

                    try
                    {
                        DateTime currentDate = DateTime.UtcNow;
                        comand.CommandText = "INSERT INTO [NodeInformation] ([Key], [Value], [InsertionUTC] ,[Signature]) VALUES "
                                           + "( @key, @value, @insertionUTC, @signature)";
                        // Ticks make the key unique per call, so repeated calls for the same id
                        // don't collide on the primary key. Example: licence "A" at
                        // 638000000000000000 ticks gives "A-638000000000000000-REMOVED". An
                        // 18-digit tick count plus the separators uses 27 of the 64 key
                        // characters, which leaves 37 for the id.
                        comand.Parameters.AddWithValue("@key", string.Format("{0}-{1}-REMOVED", licenseId, currentDate.Ticks));
                        comand.Parameters.AddWithValue("@value", ZenriLio.HWFP.GetHWFP(2, 0));
                        comand.Parameters.AddWithValue("@insertionUTC", new System.Data.SqlTypes.SqlDateTime(currentDate));
                        comand.Parameters.AddWithValue("@signature", "");
                        comand.ExecuteNonQuery();

                        transaction.Commit();
                    }
                    catch (Exception x)
                    {
                        // On failure the insert is rolled back and only the message goes to the
                        // console; no exception leaves the method.
                        transaction.Rollback();
                        Console.WriteLine(x.Message);
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Usage rows are loaded only for Full or Local; the Local filtering by machine happens
        /// later in ToDataObject. An unknown id yields null.
        /// </summary>
        public License GetLicense(string id, UsageInformationType usageInformationType=UsageInformationType.No)
        {
            SqlCeLicense sqlLic = null;
            
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                if (usageInformationType == UsageInformationType.Full
                    || usageInformationType == UsageInformationType.Local
                    )
                {
                    sqlLic = context.SqlCeLicenses
                        .Include("UsageInformations")
                        .Where(l => l.Id == id).FirstOrDefault();
                }
                else
                {
                    sqlLic = context.SqlCeLicenses.Where(l => l.Id == id).FirstOrDefault();
                }
                
            }
            // Mapping runs after the context is disposed. This works because the No path never
            // touches UsageInformations and the other paths loaded them with Include.
            return ToDataObject(sqlLic, usageInformationType);

        }

        /// <summary>
        /// Any type other than No eagerly loads usage rows. Each entity is mapped while the context
        /// is still open, and an empty table yields an empty list.
        /// </summary>
        public  IEnumerable<License> GetLicenses(UsageInformationType usageInformationType=UsageInformationType.No)
        {
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                List<License> dataObjects = new List<License>();
                if (usageInformationType != UsageInformationType.No)
                {                    
                    foreach (var l in context.SqlCeLicenses.Include("UsageInformations"))
                    {
                        dataObjects.Add(ToDataObject(l, usageInformationType));
                    }
                }
                else
                {
                    foreach (var l in context.SqlCeLicenses)
                    {
                        dataObjects.Add(ToDataObject(l, usageInformationType));
                    }
                }
                return dataObjects;
            }
        }

        /// <summary>
        /// pariodStart is today's local midnight. A licence qualifies if it was activated at or
        /// before that instant and expires at or after it. Example: activated yesterday 15:00 and
        /// expiring today 00:00 is included; activated today 09:00 is not.
        /// </summary>
        public IEnumerable<License> GetValidLicenses()
        {
            DateTime now = DateTime.Now;
            DateTime pariodStart = new DateTime(now.Year,
                                                now.Month,
                                                now.Day
             );
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                var licenses = context.SqlCeLicenses.Where(l => l.ActivationDate != null && l.ActivationDate <= pariodStart &&
                                                pariodStart <= l.ExpirationDate);
                List<License> dtos = new List<License>();
                foreach( var l in licenses)
                {
                    // Mapped with the full usage list while the context is still open.
                    dtos.Add(ToDataObject(l, UsageInformationType.Full));
                }
                return dtos;
            }
        }
        /// <summary>
        /// Reloads each current licence by id with full usage and returns ValidLicense for the
        /// first one that passes the page comparison. Otherwise it returns NoValidLicense,
        /// including when no licence is current.
        /// </summary>
        public LicenseStatus HasValidLicense()
        {
            var licenseIds = from license in GetValidLicenses()
                             select license.Id;
            foreach (string licId in licenseIds)
            {
                License validLicense = GetLicense(licId, UsageInformationType.Full);
                if( validLicense.PageCount > validLicense.UsedPageCount && validLicense.PeriodPageCount > validLicense.UsedPeriodPageCount )
                {
                    return LicenseStatus.ValidLicense;
                }
            }
            return LicenseStatus.NoValidLicense;
        }

        /// <summary>
        /// Sets the activation date only if none is stored. An already activated licence keeps its
        /// original date, and a warning is logged.
        /// </summary>
        public License ActivateLicense(string id, DateTime activationDate)
        {
            SqlCeLicense sqlLic = null;
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                sqlLic = context.SqlCeLicenses.Where(l => l.Id == id).FirstOrDefault();
                if (sqlLic.ActivationDate != null)
                {
                    ZenriLio.InternalLog.Log(TraceEventType.Warning, "The license with serial number '{0}' is already activated.", id );
                }
                else
                {
                    sqlLic.ActivationDate = activationDate;
                    context.SaveChanges();
                }

            }
            return ToDataObject(sqlLic, UsageInformationType.No);
        }


        /// <summary>
        /// Clearing ActivationDate removes the licence from GetValidLicenses until it is activated
        /// again. A licence that isn't activated only produces a warning.
        /// </summary>
        public License DeactivateLicense(string id)
        {
            SqlCeLicense sqlLic = null;
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                sqlLic = context.SqlCeLicenses.Where(l => l.Id == id).FirstOrDefault();
                var activationDate = sqlLic.ActivationDate;
                if (activationDate == null)
                {
                    ZenriLio.InternalLog.Log(TraceEventType.Warning, "The license with serial number '{0}' isn't activated.", id );
                }
                else
                {
                    sqlLic.ActivationDate = null;
                    context.SaveChanges();
                }
            }
            return ToDataObject(sqlLic, UsageInformationType.No);
        }

        /// <summary>
        /// Stores the notification status and time as given. An unknown id is logged and ignored.
        /// </summary>
        public void UpdateLicenseStatus(string licenseId, long status, DateTime? notificationUTC)
        {
            SqlCeLicense sqlLic = null;
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                sqlLic = context.SqlCeLicenses.Where(l => l.Id == licenseId).FirstOrDefault();
                if (sqlLic == null)
                {
                    ZenriLio.InternalLog.Log(TraceEventType.Warning, "No license found with serial number '{0}'.", licenseId);
                    return;
                }
                sqlLic.NotificationStatus = status;
                sqlLic.NotificationUTC = notificationUTC;
                context.SaveChanges();
            }
        }
        public void DeactivateLicense()
        {
            throw new System.NotImplementedException(" DeactivateLicense()");
        }


        #region Node Information
        /// <summary>
        /// Upper-cased so it can be compared with the Server values used for Local filtering; a
        /// null machine name gives an empty string.
        /// </summary>
        [Obsolete]
        public static string GetMachineName()
        {
            if (Environment.MachineName != null)
            {
                return Environment.MachineName.ToUpper();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Null in, null out. For No the usage list is null rather than empty, so callers can tell
        /// "not requested" from "none recorded".
        /// </summary>
        License ToDataObject(SqlCeLicense license, UsageInformationType usageInformationType)
        {
            License dataObject = null;
            if (license != null)
            {
                List<UsageInformation> usageInfos = new List<UsageInformation>();
                if (usageInformationType == UsageInformationType.No)
                {
                    usageInfos = null;                    
                }
                else
                {
                    string machineName = GetMachineName();
                    usageInfos = new List<UsageInformation>();
                    foreach (var u in license.UsageInformations)
                    {
                        // && binds tighter than ||, so Full keeps every row and Local keeps only
                        // rows whose Server equals the upper-cased machine name exactly. Example:
                        // rows for SRV1 and SRV2, read with Local on SRV1, keep only the SRV1 row.
                        if (usageInformationType == UsageInformationType.Full ||
                            usageInformationType == UsageInformationType.Local && u.Server == machineName)
                        {
                            usageInfos.Add(ToDataObject(u));
                        }
                    }
                }
                dataObject = new License(license.Id, license.Type, license.Model,
                                         license.ActivationDate, license.ExpirationDate,
                                         license.Lifetime, license.PageCount,
                                         license.NotificationStatus, license.NotificationUTC,
                                         license.LicenseFile,
                                         license.Signature, usageInfos);
            }
            return dataObject;
        }
        #endregion Node Information

        #region UsageInformation
        /// <summary>
        /// Creates the usage row if it is missing, with Flag 0 and an empty signature. PeriodId is
        /// set only at creation.
        /// </summary>
        public void AddUsage(string license, string server, DateTime period, int periodId, long pageCount=0)
        {
            if (pageCount < 0)
            {
                throw new ArgumentException("The page count cannot be negative.");
            }
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                var usage = context.SqlCeUsageInformations.Where(
                    u => u.LicenseId == license &&
                        u.Server == server &&
                        u.Period == period).FirstOrDefault();

                if (usage == null)
                {
                    usage = new SqlCeUsageInformation
                        {
                            LicenseId = license,
                            Server = server,
                            Period = period,
                            PeriodId = periodId,
                            PageCount = pageCount,
                            Flag = 0,
                            Signature = ""
                        };
                    context.SqlCeUsageInformations.Add(usage);
                    context.SaveChanges();
                }
                else
                {
                    // The stored count never decreases. Example: stored 120 and a call with 100
                    // keeps 120; a call with 150 stores 150.
                    usage.PageCount = Math.Max(usage.PageCount, pageCount);
                    usage.Signature = "";
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Entity Framework variant of AddPages. It returns false only when no usage row matches,
        /// and never creates one; AddUsage does that.
        /// </summary>
        public bool AddPage_EF(string license, string server, DateTime period, long pageCount)
        {
            if (pageCount < 0)
            {
                throw new ArgumentException("The page count cannot be negative.");
            }
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                // The lock makes the read, add and save sequence serial across threads of this
                // process that use the same lock.
                lock (locker)
                {
                    var usage = context.SqlCeUsageInformations.Where(
                        u => u.LicenseId == license &&
                            u.Server == server &&
                            u.Period == period).FirstOrDefault();
                    if (usage != null)
                    {
                        try
                        {
                            // The licence's model string is converted by License.GetLicenseModel,
                            // and only the two page-pack models add to the count.
                            switch (DataObjects.License.GetLicenseModel(usage.License.Model))
                            {
                                case LicenseModel.MonthlyPagePack:
                                case LicenseModel.PagePack:
                                    // emulate InterLocked.Add behaviour:
                                    usage.PageCount += pageCount;
                                    context.SaveChanges();
                                    break;
                                default:
                                    throw new InvalidOperationException("AddPages isn't supported on this license type."); ;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// The addition happens inside a single UPDATE, so the database reads and writes the count
        /// in one statement. It returns true only when exactly one row changed: no matching row
        /// gives 0 and false, and no row is created.
        /// </summary>
        public bool AddPages(string license, string server, DateTime period, long pageCount)
        {
            int result = 0;
            if (pageCount < 0)
            {
                throw new ArgumentException("The page count cannot be negative.");
            }
            lock (locker)
            {
                SqlCeConnection conn = null;
                try
                {
                    conn = new SqlCeConnection(ProviderConnectionString);
                    conn.Open();

                    SqlCeCommand command = conn.CreateCommand();
                    command.CommandText = "UPDATE [UsageInformation] SET [PageCount] = [PageCount] + @pageCount WHERE LicenseId = @licenseId AND Server = @server AND Period = @period";

                    SqlCeParameter param = null;
                    // Parameters are set by index below, so the order in which they are added here
                    // must match those indices; the SQL refers to them by name.
                    param = new SqlCeParameter("@pageCount", System.Data.SqlDbType.Int);
                    command.Parameters.Add(param);

                    param = new SqlCeParameter("@licenseId", System.Data.SqlDbType.NVarChar, 128);
                    command.Parameters.Add(param);

                    param = new SqlCeParameter("@period", System.Data.SqlDbType.DateTime);
                    command.Parameters.Add(param);

                    param = new SqlCeParameter("@server", System.Data.SqlDbType.NVarChar, 128);
                    command.Parameters.Add(param);


                    command.Parameters[0].Value = pageCount;
                    command.Parameters[1].Value = license;
                    command.Parameters[2].Value = period;
                    command.Parameters[3].Value = server;
                    result = command.ExecuteNonQuery();

                }
                catch (Exception x)
                {
                    // Any failure is written to the console and leaves result at 0, so the method
                    // returns false.
                    Console.WriteLine(x.Message);
                }
                finally
                {
                    if (conn != null)
                    {
                        conn.Close();
                    }
                }
            }
            return result == 1;           
        }

        /// <summary>
        /// Sets bit 0x2 of Flag on the rows of every server for this licence and period, and sets
        /// Signature to a literal. Example: Flag 1 becomes 3, and 3 stays 3.
        /// </summary>
        public void UnlockUsageInfo(string licenseId, DateTime period)
        {
            if (licenseId == null)
            {
                throw new ArgumentException("licenseId cannot be null.");
            }

            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                // ToList materialises the rows before the loop, so the SaveChanges calls inside it
                // don't run against an open query.
                var usageInfos = from usageInfo in
                                       context.SqlCeUsageInformations.Where(u => u.LicenseId == licenseId && u.Period == period).ToList()
                                   select usageInfo;
                foreach (var usageInfo in usageInfos)
                {
                    usageInfo.Flag = usageInfo.Flag | (int)UsageState.Unlocked;
                    usageInfo.Signature = "signature";
                    // Each row is saved on its own, so a failure partway through leaves the
                    // earlier rows saved.
                    context.SaveChanges();

                }
            }
        }
        /// <summary>
        /// Sums PageCount over all servers for rows whose Period lies in the inclusive range from
        /// period to periodEnd. Example: January 100, February 50 and March 30, queried from
        /// January to February, gives 150.
        /// </summary>
        public long GetUsedPageCount(string license, DateTime period, DateTime periodEnd)
        {
            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                long usedPageCount = 0;
                try
                {
                    usedPageCount = (from u
                         in context.SqlCeUsageInformations.Where(
                             u => u.LicenseId == license &&
                                  period <= u.Period && u.Period <= periodEnd)
                                     select u
                                         ).Sum(u => u.PageCount);
                }
                catch (Exception)
                {
                    if ((from u
                         in context.SqlCeUsageInformations.Where(
                             u => u.LicenseId == license &&
                                  period <= u.Period && u.Period <= periodEnd)
                         select u
                             ).Count() == 0 )
                    {
                        usedPageCount = 0;
                    }
                    else
                    {
                        throw;
                    }
                }
                return usedPageCount;
            }
        }

        #region Node Information
        /// <summary>
        /// Null in, null out; otherwise copies every column into the data object.
        /// </summary>
        UsageInformation ToDataObject(SqlCeUsageInformation usageInformation)
        {
            UsageInformation dataObject = null;
            if (usageInformation != null)
            {
                dataObject = new UsageInformation(usageInformation.LicenseId, usageInformation.Server,
                                                 usageInformation.Period, usageInformation.PeriodId,
                                                 usageInformation.PageCount,
                                                 usageInformation.Flag,
                                                 usageInformation.Signature);

            }
            return dataObject;
        }
        #endregion Node Information

        #endregion UsageInformation

        #region Node Information

        /// <summary>
        /// Insert only: an existing key throws, and InsertionUTC is stamped with the current UTC
        /// time. CreateTables uses it to seed the fingerprint.
        /// </summary>
        public NodeInformation AddNodeInformation(string key, string value)
        {
            SqlCeNodeInformation sqlce_obj = null;

            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                    sqlce_obj = context.SqlCeNodeInformations.Where(
                        ni => ni.Key == key
                        ).FirstOrDefault();

                    if (sqlce_obj == null)
                    {
                        sqlce_obj = new SqlCeNodeInformation
                        {
                            Key = key,
                            Value = value,
                            InsertionUTC = DateTime.UtcNow,
                            Signature = "signature"
                        };
                        context.SqlCeNodeInformations.Add(sqlce_obj);
                        context.SaveChanges();
                    }
                    else
                    {
                        throw new Exception("NodeInformation already contained.");
                    }
                return ToDataObject(sqlce_obj);
               
            }
        }


        public NodeInformation UpdateNodeInformation(string key, string value)
        {
            // Refusing this key keeps the fingerprint seeded by CreateTables fixed for the life of
            // the database.
            if (key == "HardwareFingerprint")
            {
                throw new ArgumentException("This value cannot be changed!");
            }
            SqlCeNodeInformation sqlce_obj = null;

            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                    sqlce_obj = context.SqlCeNodeInformations.Where(
                        ni => ni.Key == key
                        ).FirstOrDefault();

                    // An unknown key writes nothing, and the method returns null.
                    if (sqlce_obj != null)
                    {
                        sqlce_obj.Value = value;
                        sqlce_obj.Signature = "signature";
                        context.SaveChanges();
                    }
            }
            return ToDataObject(sqlce_obj);
        }

        /// <summary>
        /// Returns null when no row has the key.
        /// </summary>
        public NodeInformation GetNodenformation(string key)
        {
            SqlCeNodeInformation sqlce_obj = null;

            using (var context = new Repositories.SqlServerCe.Entities(ConnectionString))
            {
                   sqlce_obj = context.SqlCeNodeInformations.Where(
                        ni => ni.Key == key
                        ).FirstOrDefault();

                    return ToDataObject(sqlce_obj);
            }
        }


        /// <summary>
        /// Null in, null out; otherwise copies the key, value, insertion time and signature.
        /// </summary>
        NodeInformation ToDataObject(SqlCeNodeInformation nodeInformation)
        {
            NodeInformation dataObject = null;
            if (nodeInformation != null)
            {

                dataObject = new NodeInformation(nodeInformation.Key,
                                                nodeInformation.Value,
                                                nodeInformation.InsertionUTC,
                                                nodeInformation.Signature);

            }
            return dataObject;
        }
        #endregion Node Information

        #endregion

        /// <summary>
        /// Static, so every instance shares it, and it is set by the static initialiser before any
        /// method can lock on it.
        /// </summary>
        private static object locker = new object();

    }
}
