/*
 * Tests the data layer against a temporary database built by TestDb. DataConnection wraps an
 * ADO.NET connection, either made from a provider name or supplied by the caller. DbValidator
 * reads a recordset's schema and turns input strings into SQL literals, and SQLStatement builds
 * and runs insert, update and delete statements from fields added one at a time. Most failures are
 * not thrown but posted as text on the connection, validator or statement, so the tests check
 * IsError, Error and Warning after each step. TestDb.Scalar reads back through a separate
 * connection to confirm what was stored.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using DORVORIA.Data.Common;
using Xunit;

public class DataConnectionTests
{
    [Fact]
    public void OpensAndReadsRowsThroughCommandAndDataAdapter()
    {
        DataConnection conn = TestDb.Connect(TestDb.Create());
        conn.Open();
        Assert.False(conn.IsError);
        // Parts starts with two rows in the test database.
        Assert.Equal(2L, Convert.ToInt64(conn.NewCommand("Select Count(*) From [Parts]").ExecuteScalar()));
        DataSet ds = new DataSet();
        // Rows are ordered by key, so row 1 is the second part.
        conn.NewDataAdapter("Select * From [Parts] Order By [PartNo]").Fill(ds);
        Assert.Equal("Nut", ds.Tables[0].Rows[1]["Descr"]);
    }

    [Fact]
    public void CallersOwnConnectionRunsStatements()
    {
        string db = TestDb.Create();
        // The caller builds the connection from a provider factory, and DataConnection uses it as
        // given, so statements run on it just as on a connection made from a string.
        DbConnection connection = DbProviderFactories.GetFactory("System.Data.OleDb").CreateConnection();
        connection.ConnectionString = "Data Source=" + db;
        DataConnection conn = new DataConnection(connection);
        conn.Open();
        Assert.Equal(2L, Convert.ToInt64(conn.NewCommand("Select Count(*) From [Parts]").ExecuteScalar()));

        SQLStatement stmt = new SQLStatement(conn, "Items");
        stmt.AddInsertField("Name", "Widget");
        Assert.True(stmt.Execute(), stmt.Error);
        // LastIdentity holds the autonumber produced by the insert, and since Items starts empty,
        // the first ID is 1.
        Assert.Equal("1", stmt.LastIdentity);

        // A statement with only a where field and no insert or update fields becomes a delete,
        // which here removes the row just inserted.
        stmt = new SQLStatement(conn, "Items");
        stmt.AddWhereField("ID", "1");
        Assert.True(stmt.Execute(), stmt.Error);
        Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar(db, "Select Count(*) From [Items]")));
    }

    [Fact]
    public void UnknownProviderThrowsAndUnopenableDatabasePostsError()
    {
        // An unknown provider name fails in the constructor with an exception instead of a posted
        // error.
        Exception e = Assert.Throws<Exception>(() => new DataConnection("Data Source=x.db", "No.Such.Provider"));
        Assert.StartsWith("Exception creating DataConnection", e.Message);

        // The path points into a directory that does not exist, so opening fails, and Open posts
        // the failure on Error instead of throwing.
        DataConnection conn = TestDb.Connect(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.db"));
        conn.Open();
        Assert.True(conn.IsError);
        Assert.Contains("Error trying to open connection", conn.Error);
    }
}

public class DbValidatorTests
{
    [Fact]
    public void ReadsSchemaOfRecordset()
    {
        DbValidator v = new DbValidator("Select * From [Items]", TestDb.Connect(TestDb.Create()));
        // Column names come back in the recordset's order.
        Assert.Equal(new[] { "ID", "Name", "Qty", "Price", "Made", "Active", "Size", "Cat" }, v.ColumnNames);
        Assert.True(v.IsKeyColumn("ID"));
        Assert.False(v.IsKeyColumn("Name"));
        Assert.True(v.ColumnRequired("Name"));
        Assert.False(v.ColumnRequired("Qty"));
        // The autonumber key column is not writeable and is the one reported as AutoIDColumn.
        Assert.False(v.ColumnIsWriteable("ID"));
        Assert.True(v.ColumnIsWriteable("Name"));
        Assert.Equal("ID", v.AutoIDColumn);
        Assert.Equal(10, v.ColumnDataLength("Name"));
    }

    [Fact]
    public void MissingTablePostsSchemaError()
    {
        // A missing table does not throw from the constructor: the validator sets HasError and
        // keeps the message.
        DbValidator v = new DbValidator("Select * From [Nowhere]", TestDb.Connect(TestDb.Create()));
        Assert.True(v.HasError);
        Assert.Contains("Error reading schema", v.Error);
    }

    [Fact]
    public void FormatsValuesForSql()
    {
        DataConnection conn = TestDb.Connect(TestDb.Create());
        DbValidator v = new DbValidator("Select * From [Items]", conn);
        string s = "O'Neil";
        // Strings are wrapped in single quotes and embedded quotes are doubled.
        Assert.True(v.ValueString("Name", ref s));
        Assert.Equal("'O''Neil'", s);

        // Overlong text is cut to the field size of 10 and a warning is posted on the connection,
        // but the value still counts as valid.
        s = "abcdefghijklm";
        Assert.True(v.ValueString("Name", ref s));
        Assert.Equal("'abcdefghij'", s);
        Assert.Contains("too long for field size 10", conn.Warning);

        // For an integer column the fraction is dropped with a warning, so 12.7 becomes 12.
        s = "12.7";
        Assert.True(v.ValueString("Qty", ref s));
        Assert.Equal("12", s);
        Assert.Contains("truncated to integer", conn.Warning);

        // Boolean words are written as 1 and 0.
        s = "Yes";
        Assert.True(v.ValueString("Active", ref s));
        Assert.Equal("1", s);
        s = "no";
        Assert.True(v.ValueString("Active", ref s));
        Assert.Equal("0", s);

        // Dates are written between # signs in year-month-day form with a time part.
        s = "2026-03-04";
        Assert.True(v.ValueString("Made", ref s));
        Assert.Equal("#2026-03-04 00:00:00#", s);

        // Blank input for a nullable column becomes the SQL Null literal.
        s = " ";
        Assert.True(v.ValueString("Qty", ref s));
        Assert.Equal("Null", s);

        // WriteValueString refuses the non-writeable ID column but, unlike a bad value, posts no
        // error.
        s = "1";
        Assert.False(v.WriteValueString("ID", ref s));
        Assert.False(conn.IsError);

        // A bad integer posts the raw message on the connection, while the validator's Error holds
        // an HTML-encoded copy for display.
        s = "lots < 6";
        Assert.False(v.ValueString("Qty", ref s));
        Assert.Contains("[Qty]: Value 'lots < 6' is not an integer", conn.Error);
        Assert.Contains("[Qty]: Value &#39;lots &lt; 6&#39; is not an integer", v.Error);

        // ClearError resets the connection's error so the next check sees only the new message.
        conn.ClearError();
        s = "";
        // Empty input for the required Name column is refused rather than sent as Null.
        Assert.False(v.ValueString("Name", ref s));
        Assert.Contains("[Name]: Column does not allow a null value", conn.Error);
    }

    [Fact]
    public void FormatsNumbersAndDatesForSqlWhateverTheCulture()
    {
        DbValidator v = new DbValidator("Select * From [Items]", TestDb.Connect(TestDb.Create()));
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            // Under a comma-decimal culture the input is parsed with the current culture but
            // written with a point.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string s = "1,5";
            Assert.True(v.ValueString("Price", ref s));
            Assert.Equal("1.5", s);

            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            // Under a day-first culture the input is read day first and written in the fixed
            // year-month-day form.
            s = "05/12/2026";
            Assert.True(v.ValueString("Made", ref s));
            Assert.Equal("#2026-12-05 00:00:00#", s);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}

public class SQLStatementTests
{
    [Fact]
    public void InsertStoresRowAndGivesNewAutoId()
    {
        string db = TestDb.Create();
        // Reads go through a separate connection via TestDb.Scalar, so they show what was actually
        // stored.
        SQLStatement stmt = new SQLStatement(TestDb.Connect(db), "Items");
        Assert.True(stmt.AddInsertField("Name", "Widget"));
        // The time of day survives the insert, as the read-back below checks.
        Assert.True(stmt.AddInsertField("Made", "2026-03-04 10:20:30"));
        Assert.True(stmt.Execute(), stmt.Error);
        Assert.Equal("1", stmt.LastIdentity);
        Assert.Equal("Widget", TestDb.Scalar(db, "Select [Name] From [Items] Where [ID]=1"));
        Assert.Equal(new DateTime(2026, 3, 4, 10, 20, 30), TestDb.Scalar(db, "Select [Made] From [Items] Where [ID]=1"));
    }

    [Fact]
    public void InsertRefusesDuplicateKeyAndMissingRequiredColumn()
    {
        string db = TestDb.Create();
        // PartNo A1 already exists in Parts, so the insert is refused with a duplicate-key error.
        SQLStatement stmt = new SQLStatement(TestDb.Connect(db), "Parts");
        stmt.AddInsertField("PartNo", "A1");
        stmt.AddInsertField("Descr", "Again");
        Assert.False(stmt.Execute());
        Assert.Contains("Duplicate key value(s)", stmt.Error);

        DataConnection conn = TestDb.Connect(db);
        stmt = new SQLStatement(conn, "Parts");
        // Descr is required and not supplied, so Execute fails, leaves the connection closed and
        // adds no row.
        stmt.AddInsertField("PartNo", "C3");
        Assert.False(stmt.Execute());
        Assert.Contains("Column [Descr] cannot be set to null", stmt.Error);
        Assert.Equal(ConnectionState.Closed, conn.Connection.State);
        Assert.Equal(2L, Convert.ToInt64(TestDb.Scalar(db, "Select Count(*) From [Parts]")));
    }

    [Fact]
    public void UpdateChangesOnlyTheChosenRow()
    {
        string db = TestDb.Create();
        SQLStatement stmt = new SQLStatement(TestDb.Connect(db), "Parts");
        stmt.AddUpdateField("Qty", "9");
        stmt.AddWhereField("PartNo", "A1");
        Assert.True(stmt.Execute(), stmt.Error);

        stmt = new SQLStatement(TestDb.Connect(db), "Parts");
        stmt.AddUpdateField("Descr", "Washer");
        // WhereClause can be set as raw SQL instead of going through AddWhereField.
        stmt.WhereClause = "[PartNo] = 'B2'";
        Assert.True(stmt.Execute(), stmt.Error);

        // Each entry is Qty then Descr in key order, and only the targeted value in each row has
        // changed.
        Assert.Equal("9 Bolt|7 Washer", string.Join("|", Rows(db)));
    }

    [Fact]
    public void UpdateWithoutFieldsFails()
    {
        SQLStatement stmt = new SQLStatement(TestDb.Connect(TestDb.Create()), "Parts");
        // "x" is not an integer, so the field is rejected and not added, and ClearError drops that
        // error so that Execute fails only for lack of update fields.
        stmt.AddUpdateField("Qty", "x");
        stmt.ClearError();
        stmt.AddWhereField("PartNo", "A1");
        Assert.False(stmt.Execute());
        Assert.Contains("Missing target fields", stmt.Error);
    }

    [Fact]
    public void DeleteByWhereFieldAndEmptyStatement()
    {
        string db = TestDb.Create();
        SQLStatement stmt = new SQLStatement(TestDb.Connect(db), "Parts");
        // With no fields added, Execute reports an empty statement.
        Assert.False(stmt.Execute());
        Assert.Contains("SQL statement is empty", stmt.Error);

        stmt.ClearError();
        // Reset clears the statement so it can be reused, here for a delete.
        stmt.Reset();
        stmt.AddWhereField("PartNo", "A1");
        Assert.StartsWith("Delete * From [Parts]", stmt.Text);
        Assert.True(stmt.Execute(), stmt.Error);
        Assert.Equal("7 Nut", string.Join("|", Rows(db)));
    }

    /// <summary>
    /// Renders each Parts row as "Qty Descr" in key order for compact comparison.
    /// </summary>
    static string[] Rows(string db)
    {
        DataSet ds = new DataSet();
        TestDb.Connect(db).NewDataAdapter("Select * From [Parts] Order By [PartNo]").Fill(ds);
        DataRowCollection rows = ds.Tables[0].Rows;
        string[] r = new string[rows.Count];
        for (int i = 0; i < r.Length; i++) r[i] = rows[i]["Qty"] + " " + rows[i]["Descr"];
        return r;
    }
}
