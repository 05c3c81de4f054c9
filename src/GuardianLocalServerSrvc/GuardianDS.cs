/*
 * Builds a typed data set with one Account table of five string columns and no primary key, so
 * duplicate rows are accepted. The table's overrides make it create AccountRow objects.
 */
using System.Data;

namespace GuardianLocalServerSrvc
{
    // The old format of guardian.dat: one row an account and Guardian ID.
    public class GuardianDS : DataSet
    {
        public GuardianDS()
        {
            // DataSetName becomes the root element name of the XML that GetXml writes.
            DataSetName = "GuardianDS";
            Tables.Add(Account);
        }

        public AccountDataTable Account { get; } = new AccountDataTable();

        public class AccountDataTable : TypedTableBase<AccountRow>
        {
            public AccountDataTable()
            {
                TableName = "Account";
                foreach (var name in new[] { "Domain", "UserID", "DisplayName", "GuardianID", "Token" })
                {
                    Columns.Add(name);
                }
            }

            public int Count => Rows.Count;

            /// <summary>
            /// These three overrides let DataTable create, clone and fill AccountRow objects
            /// instead of plain DataRows.
            /// </summary>
            protected override DataTable CreateInstance() => new AccountDataTable();
            protected override System.Type GetRowType() => typeof(AccountRow);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new AccountRow(builder);
        }

        public class AccountRow : DataRow
        {
            internal AccountRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
