/*
 * Drives an EditTable control on an example page through ExampleSite, which posts form fields by
 * control name and exposes the resulting HTML, the key values on the current page and scalar
 * queries on the page's database. Click takes the clicked control's name and caption, then
 * name/value pairs for the edit fields, so each test follows the postbacks a browser would send.
 * Parts holds keys P01 to P20, shown eight per page. Some tests rewrite the page source before
 * loading it, to change the culture, sort order, table name or the point where CallingAssembly is
 * set.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

public class EditTableTests
{
    [Fact]
    public void PagesForwardAndBack()
    {
        ExampleSite site = new ExampleSite();
        Assert.Contains("<td>PartNo</td><td>Name</td><td>Qty</td>", site.Html);
        Assert.Equal(new[] { "P01", "P02", "P03", "P04", "P05", "P06", "P07", "P08" }, site.Keys());
        Assert.DoesNotContain("etPrev", site.Html);
        // Two Next clicks reach the third and last page, which holds the remaining four rows and
        // no Next button.
        site.Click("et$etNext", "Next");
        site.Click("et$etNext", "Next");
        Assert.Equal(new[] { "P17", "P18", "P19", "P20" }, site.Keys());
        Assert.DoesNotContain("etNext", site.Html);
        site.Click("et$etPrev", "Prev");
        // Prev from the third page goes back to the second, which starts at P09.
        Assert.Equal("P09", site.Keys()[0]);
    }
}

public class EditTableEditingTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from an unchanged site and
    /// database.
    /// </summary>
    readonly ExampleSite site = new ExampleSite();

    [Fact]
    public void EditsRowOnSecondPage()
    {
        site.Click("et$etNext", "Next");
        // Row indexes count from the top of the current page, so row 1 on page two is P10.
        site.Click("et$eRow1", "Edit");
        Assert.Contains("value=\"Hand saw\"", site.Html);
        // Only the Qty field is posted, and after the update the table stays on page two.
        site.Click("et$eUp1", "OK", "et$Edit2", "7");
        Assert.Equal(7, Convert.ToInt32(site.Scalar("Select [Qty] From [Parts] Where [PartNo]='P10'")));
        Assert.Contains("<span>P10</span></td><td align=\"left\"><span>Hand saw</span></td><td align=\"left\"><span>7</span>", site.Html);
        Assert.Equal("P09", site.Keys()[0]);

        site.Click("et$eRow1", "Edit");
        // Cancel discards the posted 99 and puts the row back to showing its Edit button.
        site.Click("et$eCan1", "Cancel", "et$Edit2", "99");
        Assert.Equal(7, Convert.ToInt32(site.Scalar("Select [Qty] From [Parts] Where [PartNo]='P10'")));
        Assert.Contains("name=\"et$eRow1\"", site.Html);
    }

    [Fact]
    public void RefusesNonNumberInIntegerColumn()
    {
        site.Click("et$eRow0", "Edit");
        // The error is prefixed with the column name and HTML-encoded, and the whole update is
        // refused, so the Name change is not saved either.
        site.Click("et$eUp0", "OK", "et$Edit1", "Bolt", "et$Edit2", "many < 6");
        Assert.Contains("Qty:many &lt; 6 is not a valid integer", site.Html);
        Assert.Equal("Hex bolt", site.Scalar("Select [Name] From [Parts] Where [PartNo]='P01'"));
    }

    [Fact]
    public void AddsRowAndRefusesExistingKey()
    {
        site.Click("et$bAdd", "Add");
        // Add followed by OK inserts a row built from every edit field.
        site.Click("et$eApp", "OK", "et$Edit0", "P21", "et$Edit1", "Drill", "et$Edit2", "4", "et$Edit3", "49.5",
            "et$Edit4", "06/01/2026", "et$Edit5", "on", "et$Edit6", "GL", "et$Edit7", "TL");
        Assert.Equal("Drill", site.Scalar("Select [Name] From [Parts] Where [PartNo]='P21'"));
        Assert.Equal(new DateTime(2026, 6, 1), site.Scalar("Select [Received] From [Parts] Where [PartNo]='P21'"));

        site.Click("et$bAdd", "Add");
        // Reusing an existing key shows the duplicate-key error and leaves the existing row
        // unchanged.
        site.Click("et$eApp", "OK", "et$Edit0", "P02", "et$Edit1", "Again");
        Assert.Contains("Duplicate key value(s)", site.Html);
        Assert.Equal("Hex nut", site.Scalar("Select [Name] From [Parts] Where [PartNo]='P02'"));
    }

    [Fact]
    public void DeletesRow()
    {
        site.Click("et$dRow0", "Delete");
        Assert.Equal(0L, Convert.ToInt64(site.Scalar("Select Count(*) From [Parts] Where [PartNo]='P01'")));
        Assert.Equal("P02", site.Keys()[0]);

        site.Click("et$etNext", "Next");
        // After P01 is deleted every key moves up one place, so row 1 on page two is now P11,
        // leaving 18 rows.
        site.Click("et$dRow1", "Delete");
        Assert.Equal(0L, Convert.ToInt64(site.Scalar("Select Count(*) From [Parts] Where [PartNo]='P11'")));
        Assert.Equal(18L, Convert.ToInt64(site.Scalar("Select Count(*) From [Parts]")));
    }

    [Fact]
    public void FindsPageStartingAtKey()
    {
        // Find shows the page that starts at the given key, with Prev present because earlier rows
        // exist.
        site.Click("et$etFind", "Find", "et$tFind", "P13");
        Assert.Equal("P13", site.Keys()[0]);
        Assert.Contains("etPrev", site.Html);

        // Find still locates the key when the page is sorted by Name.
        ExampleSite byName = new ExampleSite(page => page.Replace("Order By [PartNo]", "Order By [Name]"));
        byName.Click("et$etFind", "Find", "et$tFind", "P13");
        Assert.Equal("P13", byName.Keys()[0]);
    }

    [Fact]
    public void EditsStatusAndCategoryFromCustomAdapters()
    {
        Assert.Contains("<span>OS</span></td><td align=\"left\"><span>Fasteners</span>", site.Html);
        site.Click("et$eRow0", "Edit");
        // Both lists come from the custom adapters, with the row's current value selected.
        Assert.Matches("<select name=\"et\\$Edit6\"[^>]*>\\s*<option selected=\"selected\" value=\"OS\">OS</option>\\s*<option value=\"BS\">BS</option>\\s*<option value=\"FA\">FA</option>\\s*<option value=\"GL\">GL</option>", site.Html);
        Assert.Matches("<select name=\"et\\$Edit7\"[^>]*>\\s*<option selected=\"selected\" value=\"FST\">Fasteners</option>\\s*<option value=\"TL\">Tools</option>", site.Html);
        site.Click("et$eUp0", "OK", "et$Edit6", "FA", "et$Edit7", "EL");
        // Both lookups are stored as codes, and the display maps the category code to its
        // description.
        Assert.Equal("FA EL", site.Scalar("Select [Status] || ' ' || [Category] From [Parts] Where [PartNo]='P01'"));
        Assert.Contains("<span>FA</span></td><td align=\"left\"><span>Electrical</span>", site.Html);
    }
}

public class EditTablePageTests
{
    [Fact]
    public void ShowsTableWithoutCustomAdapters()
    {
        // Without CallingAssembly no custom adapters are used, so the category shows its raw code.
        ExampleSite site = new ExampleSite(page => page.Replace("et.CallingAssembly = GetType().Assembly;", ""));
        Assert.Equal("P01", site.Keys()[0]);
        Assert.Contains("<span>OS</span></td><td align=\"left\"><span>FST</span>", site.Html);
    }

    [Fact]
    public void CustomAdaptersSetLastShowInFirstView()
    {
        // Setting CallingAssembly after the select statement still applies the custom adapters on
        // the first render.
        ExampleSite site = new ExampleSite(page => page.Replace("et.CallingAssembly = GetType().Assembly;", "")
            .Replace("Order By [PartNo]\";", "Order By [PartNo]\"; et.CallingAssembly = GetType().Assembly;"));
        Assert.Contains("<span>OS</span></td><td align=\"left\"><span>Fasteners</span>", site.Html);
    }

    [Fact]
    public void KeepsDatesUnderDayFirstCulture()
    {
        // Under a day-first culture, saving an unrelated field must leave the stored Received date
        // unchanged.
        ExampleSite site = new ExampleSite(page => page.Replace("<%@ Page Language=\"C#\"", "<%@ Page Language=\"C#\" Culture=\"en-GB\""));
        site.Click("et$eRow0", "Edit");
        site.Click("et$eUp0", "OK", "et$Edit2", "7");
        Assert.Equal(new DateTime(2026, 1, 5), site.Scalar("Select [Received] From [Parts] Where [PartNo]='P01'"));
    }

    [Fact]
    public void ShowsLoadErrorForMissingTable()
    {
        // Pointing the page at a missing table shows the validator error both in a table cell and
        // in the lastError label.
        ExampleSite site = new ExampleSite(page => page.Replace("From [Parts] Order By", "From [Nowhere] Order By"));
        Assert.Contains("<td>Error creating validator: 'Error reading schema:", site.Html);
        Assert.Matches("<span id=\"lastError\"[^>]*>Error creating validator: 'Error reading schema: .*?no such table: Nowhere", site.Html);
        string row = Regex.Match(site.Html, "<td>Error creating validator:.*?</td>", RegexOptions.Singleline).Value;
        // The database message appears only once within the table cell.
        Assert.Single(Regex.Matches(row, "no such table: Nowhere"));
    }
}
