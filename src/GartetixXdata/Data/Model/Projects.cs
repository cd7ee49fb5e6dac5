/*
 * Entities for projects, folders, their locks, user rights, text templates, settings and upgrades,
 * plus SearchValue, which writes integers to the SearchValues table with plain ADO.NET commands.
 * InsertData and DeleteData both go through Execute. Execute opens the given connection only when
 * it is closed and binds the command to the Entity Framework transaction when one is passed. It
 * closes the connection again only if it opened it. Values are written under one session Guid, a
 * query can join on them, and DeleteData with the same Guid removes them again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Data.Entity;

namespace Gartetix.GartetixX.Data
{
    public class Project : EntityBase
    {
        public int ProjectID { get; set; }

        public int? ClientID { get; set; }

        public int? ProjectAddressID { get; set; }

        public int? ProjectAuthorID { get; set; }

        public string ProjectLong { get; set; }

        public int ProjectNumber { get; set; }

        public string ProjectShort { get; set; }

        /// <summary>
        /// Virtual, so Entity Framework can load the lock on first access when lazy-loading proxies
        /// are enabled.
        /// </summary>
        public virtual ProjectLock Lock { get; set; }

        /// <summary>
        /// Starts as an empty list, so rights can be added to a new project before it is saved.
        /// </summary>
        public virtual ICollection<UserRightsSet> UserRightsProject { get; set; } = new List<UserRightsSet>();
    }

    /// <summary>
    /// Carries none of the audit columns of EntityBase. The key is assigned in code rather than by
    /// the database, so there can be at most one lock row per locked record ID.
    /// </summary>
    public class ProjectLock
    {
        /// <summary>
        /// ID of the locked record.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int LockID { get; set; }

        public Guid Guid { get; set; }
    }

    public class Folder : EntityBase
    {
        public int FolderID { get; set; }

        public string FolderLong { get; set; }

        public string FolderNumber { get; set; }

        public string FolderShort { get; set; }

        public int ProjectID { get; set; }

        public virtual FolderLock Lock { get; set; }

        public virtual Project Project { get; set; }
    }

    /// <summary>
    /// Keyed the same way as ProjectLock: one row at most per locked folder ID, with the ID set in
    /// code.
    /// </summary>
    public class FolderLock
    {
        /// <summary>
        /// ID of the locked record.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int LockID { get; set; }

        public Guid Guid { get; set; }
    }

    /// <summary>
    /// Keyed the same way as ProjectLock, with one row at most per locked report collection ID.
    /// </summary>
    public class ReportCollectionLock
    {
        /// <summary>
        /// ID of the locked record.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int LockID { get; set; }

        public Guid Guid { get; set; }
    }

    /// <summary>
    /// Carries none of the audit or laptop-mode columns, so deleting a set leaves no IsDeleted flag
    /// behind.
    /// </summary>
    public class UserRightsSet
    {
        public int UserRightsSetID { get; set; }

        public int ProjectID { get; set; }

        public int? ReportCollectionID { get; set; }

        public int UserID { get; set; }

        /// <summary>
        /// The granted rights as flags of BasicProjectRight.
        /// </summary>
        public int Rights { get; set; }

        /// <summary>
        /// Grants a right on this set. Granting it again changes nothing.
        /// </summary>
        public void SetRight(BasicProjectRight aRight)
        {
            // Bitwise OR keeps the rights already granted, so a right is never removed here. For
            // example, Rights 1 plus a right with value 4 gives 5, and granting 4 again still
            // gives 5.
            Rights |= (int)aRight;
        }
    }

    public class ProjectHeaderFooterImage : EntityBase
    {
        public int ProjectHeaderFooterImageID { get; set; }

        public int? BinaryImageID { get; set; }

        public int ProjectID { get; set; }
    }

    public class QRCode : EntityBase
    {
        public int QRCodeID { get; set; }

        public int ProjectID { get; set; }
    }

    public class TextBlockTemplate : EntityBase
    {
        public int TextBlockTemplateID { get; set; }

        public string ContentRTF { get; set; }

        public string ContentText { get; set; }

        public bool IsLockedByParentEntity { get; set; }

        public int ProjectID { get; set; }

        public int SortingNumber { get; set; }

        public string TextBlockTemplateName { get; set; }

        public int TextBlockTemplateType { get; set; }
    }

    public class Setting : EntityBase
    {
        public int SettingID { get; set; }

        public string SettingKey { get; set; }

        public string Value { get; set; }
    }

    public class TableUpgrade
    {
        public int TableUpgradeID { get; set; }

        public int? EntityId { get; set; }

        public bool IsGartetixXUpgrade { get; set; }

        public string TableUpgradeKey { get; set; }
    }

    /// <summary>
    /// Not an EntityBase, so these rows have no audit columns. Rows belong together only through
    /// their shared Guid.
    /// </summary>
    public class SearchValue
    {
        public int SearchValueID { get; set; }

        public Guid Guid { get; set; }

        public int IntValue { get; set; }

        /// <summary>
        /// Stores the values under aSessionId, one row each, so a query can join on them instead
        /// of passing every value as a parameter. The rows are written on aConnection inside the
        /// transaction of aTransaction, when there is one, so the same unit of work sees them.
        /// </summary>
        public static void InsertData(Guid aSessionId, IEnumerable<int> aValues, DbConnection aConnection, DbContextTransaction aTransaction)
        {
            // Each value costs one INSERT round trip. An empty sequence runs no command at all,
            // and duplicate values become separate rows. When the connection starts closed, it is
            // opened and closed again for every value.
            foreach (int lValue in aValues)
                Execute("INSERT INTO SearchValues (Guid, IntValue) VALUES (@Guid, @IntValue)", aSessionId, lValue, aConnection, aTransaction);
        }

        /// <summary>
        /// Removes the rows stored under aSessionId.
        /// </summary>
        public static void DeleteData(Guid aSessionId, DbConnection aConnection, DbContextTransaction aTransaction)
        {
            // Passes no value, so Execute adds only the @Guid parameter that this statement uses.
            Execute("DELETE FROM SearchValues WHERE Guid = @Guid", aSessionId, null, aConnection, aTransaction);
        }

        private static void Execute(string aSql, Guid aSessionId, int? aValue, DbConnection aConnection, DbContextTransaction aTransaction)
        {
            // A connection that is already open, as it is while a transaction runs, stays open.
            bool lOpened = aConnection.State != ConnectionState.Open;
            // Remembers whether the connection was opened here, so the finally block does not
            // close a connection that the caller or a running transaction still needs.
            if (lOpened)
                aConnection.Open();
            try
            {
                using (DbCommand lCommand = aConnection.CreateCommand())
                {
                    lCommand.CommandText = aSql;
                    // With no transaction, the command runs on its own. When one is passed,
                    // aConnection must be the connection that transaction belongs to, or ADO.NET
                    // rejects the command.
                    lCommand.Transaction = aTransaction?.UnderlyingTransaction;
                    AddParameter(lCommand, "@Guid", aSessionId);
                    // InsertData always passes a value and DeleteData never does. This keeps each
                    // statement's parameter list matching the placeholders in its SQL.
                    if (aValue.HasValue)
                        AddParameter(lCommand, "@IntValue", aValue.Value);
                    lCommand.ExecuteNonQuery();
                }
            }
            finally
            {
                // Runs whether or not the command threw. Any exception still reaches the caller
                // after the connection is closed.
                if (lOpened)
                    aConnection.Close();
            }
        }

        /// <summary>
        /// Creates the parameter through the command, so the parameter comes from whichever ADO.NET
        /// provider is behind aConnection. Its database type is inferred by that provider from the
        /// boxed value.
        /// </summary>
        private static void AddParameter(DbCommand aCommand, string aName, object aValue)
        {
            DbParameter lParameter = aCommand.CreateParameter();
            lParameter.ParameterName = aName;
            lParameter.Value = aValue;
            aCommand.Parameters.Add(lParameter);
        }
    }

    public class User
    {
        public int UserID { get; set; }

        public string UserName { get; set; }
    }

    public class UserSetting : EntityBase
    {
        /// <summary>
        /// Needed because SettingID does not follow the UserSettingID or ID naming that Entity
        /// Framework would find as a key on its own.
        /// </summary>
        [Key]
        public int SettingID { get; set; }

        public int UserID { get; set; }
    }
}
