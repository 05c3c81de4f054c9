/*
 * Models guardian.dat as three tables. Guardian IDs are keyed by GuardianID, Windows accounts by
 * Domain plus UserID, and links by all three of their columns. A shared base class adds string
 * columns, makes the leading ones the primary key and creates the typed row class, so each table's
 * Find and Add wrappers work on typed rows. A relation ties each link's FK_GuardianID to an
 * existing Guardian ID, while a link's account columns belong to no relation.
 */
using System;
using System.Data;
using System.Linq;

namespace GuardianLocalServerSrvc
{
    // The current format of guardian.dat: Guardian IDs, Windows accounts, and which ID belongs to which account.
    public class GuardianDSNN : DataSet
    {
        public GuardianDSNN()
        {
            DataSetName = "GuardianDSNN";
            Tables.Add(TB_GuardianId);
            Tables.Add(TB_Account);
            Tables.Add(TB_GuardianAcc);
            // Runs after the tables are added because Relations.Add needs both columns to belong
            // to tables of this data set. With the default constraints it creates, adding a
            // TB_GuardianAcc row whose FK_GuardianID has no TB_GuardianId row throws
            // InvalidConstraintException.
            Relations.Add("FK_TB_GuardianId_TB_GuardianAcc", TB_GuardianId.Columns["GuardianID"], TB_GuardianAcc.Columns["FK_GuardianID"]);
        }

        /// <summary>
        /// Auto-property initializers run before the constructor body, so the three tables already
        /// exist when the constructor adds them.
        /// </summary>
        public TB_GuardianIdDataTable TB_GuardianId { get; } = new TB_GuardianIdDataTable();
        public TB_AccountDataTable TB_Account { get; } = new TB_AccountDataTable();
        public TB_GuardianAccDataTable TB_GuardianAcc { get; } = new TB_GuardianAccDataTable();

        public abstract class KeyedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            protected KeyedTable(string name, int keyColumns, params string[] columns)
            {
                TableName = name;
                foreach (var column in columns)
                {
                    Columns.Add(column);
                }
                // The first keyColumns names become the primary key: TB_Account with 2 keys on
                // Domain and UserID, and TB_GuardianAcc with 3 keys on all its columns. Key
                // columns then reject DBNull and duplicates, and Rows.Find takes values in this
                // order.
                PrimaryKey = columns.Take(keyColumns).Select(column => Columns[column]).ToArray();
            }

            protected TRow Add(params object[] values)
            {
                // Rows.Add builds the row through NewRowFromBuilder, so the cast to TRow holds.
                // Values go to the columns in declaration order, and a duplicate key throws
                // ConstraintException.
                return (TRow)Rows.Add(values);
            }

            protected override Type GetRowType() => typeof(TRow);
        }

        public class TB_GuardianIdDataTable : KeyedTable<TB_GuardianIdRow>
        {
            public TB_GuardianIdDataTable() : base("TB_GuardianId", 1, "GuardianID", "WrittenGuardianID") { }

            /// <summary>
            /// Returns null when no row has this key. String keys compare case-insensitively
            /// because DataSet.CaseSensitive defaults to false, so "ABC" finds a row stored as
            /// "abc".
            /// </summary>
            public TB_GuardianIdRow FindByGuardianID(string guardianID) => (TB_GuardianIdRow)Rows.Find(guardianID);
            public TB_GuardianIdRow AddTB_GuardianIdRow(string guardianID, string writtenGuardianID) => Add(guardianID, writtenGuardianID);
            public void RemoveTB_GuardianIdRow(TB_GuardianIdRow row) => Rows.Remove(row);

            protected override DataTable CreateInstance() => new TB_GuardianIdDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new TB_GuardianIdRow(builder);
        }

        public class TB_AccountDataTable : KeyedTable<TB_AccountRow>
        {
            public TB_AccountDataTable() : base("TB_Account", 2, "Domain", "UserID", "DisplayName", "Token") { }

            /// <summary>
            /// Values must follow the key order, Domain then UserID; under the default
            /// case-insensitive comparison ("corp", "Alice") also finds ("CORP", "alice").
            /// </summary>
            public TB_AccountRow FindByDomainUserID(string domain, string userID) => (TB_AccountRow)Rows.Find(new object[] { domain, userID });
            public TB_AccountRow AddTB_AccountRow(string domain, string userID, string displayName, string token) => Add(domain, userID, displayName, token);
            public void RemoveTB_AccountRow(TB_AccountRow row) => Rows.Remove(row);

            protected override DataTable CreateInstance() => new TB_AccountDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new TB_AccountRow(builder);
        }

        public class TB_GuardianAccDataTable : KeyedTable<TB_GuardianAccRow>
        {
            public TB_GuardianAccDataTable() : base("TB_GuardianAcc", 3, "FK_GuardianID", "FK_Domain", "FK_UserID") { }

            public TB_GuardianAccRow FindByFK_GuardianIDFK_DomainFK_UserID(string guardianID, string domain, string userID) => (TB_GuardianAccRow)Rows.Find(new object[] { guardianID, domain, userID });
            /// <summary>
            /// Takes the parent row rather than an ID, so the link's FK_GuardianID comes from an
            /// existing TB_GuardianId row.
            /// </summary>
            public TB_GuardianAccRow AddTB_GuardianAccRow(TB_GuardianIdRow guardianIdRow, string domain, string userID) => Add(guardianIdRow.GuardianID, domain, userID);
            public void RemoveTB_GuardianAccRow(TB_GuardianAccRow row) => Rows.Remove(row);

            protected override DataTable CreateInstance() => new TB_GuardianAccDataTable();
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new TB_GuardianAccRow(builder);
        }

        public class TB_GuardianIdRow : DataRow
        {
            internal TB_GuardianIdRow(DataRowBuilder builder) : base(builder) { }

            public string GuardianID => (string)this["GuardianID"];
            /// <summary>
            /// WrittenGuardianID is not a key column, so it may hold DBNull, and this cast then
            /// throws InvalidCastException; GuardianID, a key column, cannot hold DBNull.
            /// </summary>
            public string WrittenGuardianID => (string)this["WrittenGuardianID"];
        }

        public class TB_AccountRow : DataRow
        {
            internal TB_AccountRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Changing Domain or UserID changes the primary key, so a value that clashes with
            /// another row, ignoring case, throws ConstraintException. The DisplayName and Token
            /// getters throw InvalidCastException when the value is DBNull.
            /// </summary>
            public string Domain { get { return (string)this["Domain"]; } set { this["Domain"] = value; } }
            public string UserID { get { return (string)this["UserID"]; } set { this["UserID"] = value; } }
            public string DisplayName { get { return (string)this["DisplayName"]; } set { this["DisplayName"] = value; } }
            public string Token { get { return (string)this["Token"]; } set { this["Token"] = value; } }
        }

        public class TB_GuardianAccRow : DataRow
        {
            internal TB_GuardianAccRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
