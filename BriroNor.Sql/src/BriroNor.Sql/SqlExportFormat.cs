namespace BriroNor.Sql;

/// <summary>How an export renders its rows.</summary>
public enum SqlExportFormat {
    /// <summary>A T-SQL script: the CREATE TABLE and one INSERT per row.</summary>
    Script = 0,

    /// <summary>Comma separated values with a header row.</summary>
    Csv = 1
}
