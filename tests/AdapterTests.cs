/*
 * Tests the column adapters, which turn a stored value into a web control for display or editing
 * and parse a posted string back for saving. They also test how CustomAdapters finds attributed
 * adapter types in an assembly by reflection. Each test gets a DbValidator over the Items
 * recordset of a newly created test database. Adapters are either picked by column type through
 * ColumnTableAdapter or built directly with a modifier string. The four attributed classes below
 * are fixtures for GetAdapters, and two of them are set up to fail so that GetCustomAdapter's
 * error paths can be checked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;
using DORVORIA.Data.Common;
using Xunit;

/// <summary>
/// Has a (validator, column) constructor, so GetCustomAdapter can build it and returns this type
/// for Items.Name.
/// </summary>
[CustomTableAdapter("Items", "Name")]
public class NameAdapter : StringTableAdapter
{
    public NameAdapter(DbValidator validator, string column) : base(validator, column) { }
}

/// <summary>
/// Its Modifiers value is passed to the three-argument constructor and gives the 1 to 10 range that
/// the Qty save in CustomAdaptersFoundByAttributeAndBuilt relies on.
/// </summary>
[CustomTableAdapter("Items", "Qty", Modifiers = "1,10")]
public class QtyAdapter : IntegerTableAdapter
{
    public QtyAdapter(DbValidator validator, string column, string modifier) : base(validator, column, modifier) { }
}

/// <summary>
/// Has only a validator constructor, which GetCustomAdapter cannot use, so building it raises the
/// can't-find-constructor error.
/// </summary>
[CustomTableAdapter("Items", "Price")]
public class PriceAdapterWithoutColumnConstructor : FloatingTableAdapter
{
    public PriceAdapterWithoutColumnConstructor(DbValidator validator) : base(validator, "Price") { }
}

/// <summary>
/// The modifier is not a min,max pair, so the base constructor throws ArgumentException, and
/// GetCustomAdapter wraps it as the inner exception.
/// </summary>
[CustomTableAdapter("Items", "Made", Modifiers = "not a range")]
public class MadeAdapterThatThrows : DateTableAdapter
{
    public MadeAdapterThatThrows(DbValidator validator, string column, string modifier) : base(validator, column, modifier) { }
}

public class AdapterTests
{
    /// <summary>
    /// xUnit creates a new instance of the test class for each test, so every test gets its own
    /// fresh database and validator.
    /// </summary>
    readonly DbValidator v = new DbValidator("Select * From [Items]", TestDb.Connect(TestDb.Create()));

    [Fact]
    public void ColumnTableAdapterPicksAdapterByType()
    {
        Assert.IsType<StringTableAdapter>(v.ColumnTableAdapter("Name"));
        Assert.IsType<IntegerTableAdapter>(v.ColumnTableAdapter("Qty"));
        Assert.IsType<FloatingTableAdapter>(v.ColumnTableAdapter("Price"));
        Assert.IsType<BooleanTableAdapter>(v.ColumnTableAdapter("Active"));
        Assert.IsType<DateTableAdapter>(v.ColumnTableAdapter("Made"));
        // Size has a column type that no built-in adapter handles, so ColumnTableAdapter throws an
        // Exception of exactly that type instead of returning null.
        Exception e = Assert.Throws<Exception>(() => v.ColumnTableAdapter("Size"));
        Assert.StartsWith("Unrecognized data type", e.Message);
    }

    [Fact]
    public void StringShowsEncodedLabelAndEditsInSizedTextBox()
    {
        ITableAdapter a = v.ColumnTableAdapter("Name");
        // Display text is HTML-encoded, so a literal < comes out as &lt;.
        Assert.Equal("a&lt;b", ((Label)a.DisplayValue("a<b")).Text);
        // MaxLength follows the column's data length, which is 10 for Name, as DbValidatorTests
        // also checks.
        Assert.Equal(10, ((TextBox)a.EditValue("x")).MaxLength);

        // PartNo is a key column of Parts, so in edit mode it is shown as a Label. It gets a
        // TextBox only when the second argument is true.
        ITableAdapter key = new StringTableAdapter(new DbValidator("Select * From [Parts]", v.Conn), "PartNo");
        Assert.IsType<Label>(key.EditValue("A1"));
        Assert.IsType<TextBox>(key.EditValue("A1", true));
    }

    [Fact]
    public void IntegerChecksNumberAndRange()
    {
        ITableAdapter a = v.ColumnTableAdapter("Qty");
        TextBox box = (TextBox)a.EditValue(5);
        Assert.Equal("5", box.Text);
        // With no modifier, the client-side range check covers the whole int range, so the
        // onchange script contains int.MaxValue.
        Assert.Contains("2147483647", box.Attributes["onchange"]);
        string error;
        a.SaveValue("1.5", out error);
        Assert.Equal("1.5 is not a valid integer", error);

        // A min,max modifier narrows the range, and both bounds are inclusive: 10 passes and 11
        // fails.
        a = new IntegerTableAdapter(v, "Qty", "1,10");
        a.SaveValue("11", out error);
        Assert.Equal("11 is not in valid range 1 - 10", error);
        a.SaveValue("10", out error);
        Assert.Equal("", error);
        // A modifier without a comma is rejected in the constructor, not at save time.
        Exception e = Assert.Throws<ArgumentException>(() => new IntegerTableAdapter(v, "Qty", "1"));
        Assert.Equal("Modifier should be in form <minValue>,<maxValue>", e.Message);
    }

    [Fact]
    public void FloatingChecksNumberAndRange()
    {
        ITableAdapter a = v.ColumnTableAdapter("Price");
        // The floating-point editor's onchange script tests the value with isFinite.
        Assert.Contains("isFinite", ((TextBox)a.EditValue(1.5)).Attributes["onchange"]);
        string error;
        a.SaveValue("cheap", out error);
        Assert.Equal("cheap is not a valid number", error);

        a = new FloatingTableAdapter(v, "Price", "0,2.5");
        a.SaveValue("3", out error);
        Assert.Equal("3 is not in valid range 0 - 2.5", error);
        // Checks that a value equal to a fractional upper bound is accepted.
        a = new FloatingTableAdapter(v, "Price", "0,0.1");
        a.SaveValue("0.1", out error);
        Assert.Equal("", error);
        // When a bound can't be parsed, the ArgumentException message names it.
        Exception e = Assert.Throws<ArgumentException>(() => new FloatingTableAdapter(v, "Price", "0,x"));
        Assert.Equal("MaxValue 'x' is not a valid number", e.Message);
    }

    [Fact]
    public void BooleanShowsDisabledAndEditsEnabledCheckBox()
    {
        ITableAdapter a = v.ColumnTableAdapter("Active");
        // Display uses a disabled CheckBox so the value can't be changed outside edit mode, while
        // EditValue returns an enabled one.
        CheckBox shown = (CheckBox)a.DisplayValue(true);
        Assert.True(shown.Checked);
        Assert.False(shown.Enabled);
        Assert.True(((CheckBox)a.EditValue(false)).Enabled);
        string error;
        // A posted "on" saves as True, and an empty post saves as False.
        Assert.Equal("True", a.SaveValue("on", out error));
        Assert.Equal("False", a.SaveValue("", out error));
    }

    [Fact]
    public void DateShowsDayAndChecksDateAndRange()
    {
        ITableAdapter a = v.ColumnTableAdapter("Made");
        // Only the date part is shown and the time of day is dropped.
        Assert.Equal("03/04/2026", ((Label)a.DisplayValue(new DateTime(2026, 3, 4, 10, 0, 0))).Text);
        string error;
        a.SaveValue("soon", out error);
        Assert.Equal("soon is not a valid date/time", error);

        // The modifier holds two dates separated by a comma: a value past the upper one fails, and
        // one between them passes.
        a = new DateTableAdapter(v, "Made", "2026-01-01,2026-12-31");
        a.SaveValue("2027-01-05", out error);
        Assert.StartsWith("2027-01-05 is not in valid date range", error);
        a.SaveValue("2026-06-05", out error);
        Assert.Equal("", error);
    }

    [Fact]
    public void LookupListOffersOptionsWithCurrentSelected()
    {
        // The modifier is a pipe-separated list of allowed values, offered in the given order.
        ITableAdapter a = new LookupListAdapter(v, "Name", "OS|BS|FA|GL");
        // The current value is matched without regard to case, so "bs" selects BS.
        DropDownList list = (DropDownList)a.EditValue("bs");
        Assert.Equal(new[] { "OS", "BS", "FA", "GL" }, Values(list));
        Assert.Equal("BS", list.SelectedValue);
        // A null current value with the second argument true leaves no item selected.
        Assert.False(HasSelection((DropDownList)a.EditValue(null, true)));
    }

    [Fact]
    public void LookupTableListsRowsAndShowsDescription()
    {
        // The modifier is a query: each row's second column becomes the item value and its first
        // column the shown text.
        ITableAdapter a = new LookupTableAdapter(v, "Cat", "Select [Descr], [Code] From [Categories]");
        DropDownList list = (DropDownList)a.EditValue("T");
        Assert.Equal(new[] { "F", "T" }, Values(list));
        Assert.Equal("Tools", list.SelectedItem.Text);
        Assert.False(HasSelection((DropDownList)a.EditValue(null, true)));
        // Display looks up the code and shows its description instead of the raw value.
        Assert.Equal("Fasteners", ((Label)a.DisplayValue("F")).Text);
    }

    [Fact]
    public void CustomAdaptersFoundByAttributeAndBuilt()
    {
        // Only the four attributed fixtures above are found in this assembly.
        List<CustomAdapterInfo> list = CustomAdapters.GetAdapters(typeof(AdapterTests).Assembly);
        Assert.Equal(4, list.Count);
        string typeList = CustomAdapters.TypeList.ToString();
        // TypeList must read the same after another thread has scanned a different assembly.
        Thread other = new Thread(() => CustomAdapters.GetAdapters(typeof(object).Assembly));
        other.Start();
        other.Join();
        Assert.Equal(typeList, CustomAdapters.TypeList.ToString());
        Assert.IsType<NameAdapter>(CustomAdapters.GetCustomAdapter(list, v, "Items", "Name"));
        string error;
        CustomAdapters.GetCustomAdapter(list, v, "Items", "Qty").SaveValue("11", out error);
        Assert.Equal("11 is not in valid range 1 - 10", error);
        // When no adapter is registered for the table and column, null is returned rather than an
        // exception.
        Assert.Null(CustomAdapters.GetCustomAdapter(list, v, "Parts", "Name"));

        Exception e = Assert.Throws<Exception>(() => CustomAdapters.GetCustomAdapter(list, v, "Items", "Price"));
        Assert.Equal("Can't find constructor for custom adapter type 'PriceAdapterWithoutColumnConstructor'", e.Message);
        // A constructor that throws surfaces as a wrapping Exception, and its InnerException keeps
        // the original ArgumentException.
        e = Assert.Throws<Exception>(() => CustomAdapters.GetCustomAdapter(list, v, "Items", "Made"));
        Assert.Equal("Failed to instantiate custom adapter 'MadeAdapterThatThrows'", e.Message);
        Assert.IsType<ArgumentException>(e.InnerException);
    }

    /// <summary>
    /// Collects item values in list order so they can be compared with expected arrays.
    /// </summary>
    static string[] Values(DropDownList list)
    {
        string[] values = new string[list.Items.Count];
        for (int i = 0; i < values.Length; i++) values[i] = list.Items[i].Value;
        return values;
    }

    /// <summary>
    /// Returns true if any item is marked Selected, and is used to check that no default selection
    /// is forced.
    /// </summary>
    static bool HasSelection(DropDownList list)
    {
        foreach (ListItem item in list.Items) if (item.Selected) return true;
        return false;
    }
}
