using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Sql;
using BriroNor.UI;

namespace BriroNor.Tools.SqlRecovery.ViewModels
{
    /// <summary>
    /// One table in the opened database, with a checkbox choosing whether
    /// its rows are saved.
    /// </summary>
    public sealed partial class TableItem : ObservableObject
    {
        /// <summary>
        /// The toolkit generates the public IsSelected property from this field.
        /// </summary>
        [ObservableProperty]
        private bool isSelected;

        public TableItem(SqlTable table, long rows, long deleted)
        {
            Table = table;
            Rows = rows;
            Deleted = deleted;
            Name = table.Schema + "." + table.Name;
            // Compression is checked first, so a compressed table reports that even when its
            // columns are also missing; the deleted count is appended only when above zero.
            Details = table.Compressed
                ? "Compressed table: not supported yet"
                : table.Columns.Count == 0
                    ? "Its columns could not be read"
                    : $"{Format.Plural(rows, "row")} · {Format.Plural(table.Columns.Count, "column")}"
                        + (deleted > 0 ? $" · {deleted:N0} deleted" : "");

            CanSave = !table.Compressed && table.Columns.Count > 0;
            // Writes the field rather than IsSelected, so no change notification fires during
            // construction; tables that cannot be saved start unchecked.
            isSelected = CanSave;
        }

        /// <summary>The table itself.</summary>
        public SqlTable Table { get; }

        /// <summary>Schema-qualified table name (the item's title).</summary>
        public string Name { get; }

        /// <summary>Row count, deleted-row count, or why the table cannot be read.</summary>
        public string Details { get; }

        /// <summary>How many rows were recovered from the table.</summary>
        public long Rows { get; }

        /// <summary>How many deleted rows were recovered from the table.</summary>
        public long Deleted { get; }

        /// <summary>
        /// Whether the table's columns were read and it is not compressed.
        /// </summary>
        public bool CanSave { get; }
    }
}
