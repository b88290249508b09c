/*
 * An ASP.NET server control that shows the rows returned by a SQL query as a paged HTML table,
 * with Edit, Delete, Add, Find, Prev and Next buttons. Each request starts in OnLoad, where
 * Refresh opens a DataConnection if none exists. Reload then fills a DataSet and builds a
 * DbValidator and one ITableAdapter per column, DoFind may move the first shown row, and Populate
 * rebuilds every child row. Button handlers run after that, read posted values straight from the
 * request form by control ID, and write through SQLStatement or a Delete string built from
 * WhereClause. They then clear the DataSet and call Refresh or Populate again. Settings, the
 * selected row, append mode, the start row and the last error live in view state, and the
 * connection is closed in OnUnload.
 */
namespace DORVORIA.Data.Common {
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Common;
    using System.Reflection;
    using System.Text;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.Configuration;
    using System.CodeDom;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Collections.Generic;

    //	Main control class
    //
    [
    AspNetHostingPermission(SecurityAction.Demand, 
        Level = AspNetHostingPermissionLevel.Minimal),
    AspNetHostingPermission(SecurityAction.InheritanceDemand, 
        Level = AspNetHostingPermissionLevel.Minimal),
    ToolboxData("<{0}:EditTable runat=\"server\" RowsPerPage=\"8\"> </{0}:EditTable>")
    ]
    public class EditTable : Table , INamingContainer
    {   
        /// <summary>
        /// Built by Reload from TableSQL. It supplies the column names, key-column tests, quote
        /// delimiters and default adapters, so Populate, DoFind and WhereClause can only run after
        /// a Reload that succeeded.
        /// </summary>
        DbValidator validator;                  // Do column level validation
        /// <summary>
        /// Recomputed by every Populate as the number of data columns plus 2 when the button
        /// columns are shown. The footer's third cell spans what is left after its two button
        /// cells.
        /// </summary>
        int totalColumns;                       // Total # columns displayed
        string[] columnNames;                   // Column names in order
        /// <summary>
        /// Parallel to columnNames by index. Reload fills it, using a custom adapter from
        /// CustomAdapterList when one exists and the validator's generic adapter otherwise.
        /// </summary>
        ITableAdapter[] columnAdapters;         // Appropriate adapters for columns
        /// <summary>
        /// Parallel to columnNames. Update_Click and AppendOK_Click set an entry to true when that
        /// column's SaveValue reports an error, so the next edit or add row draws the cell with the
        /// error style. Reload resets every entry to false.
        /// </summary>
        bool[] ColumnErrors;                    // Error col major list on edits
        /// <summary>
        /// Index into datatable.Rows, not into the sorted dataview. Populate and Repopulate save it
        /// to view state as "StartRow", and Reload reads it back on the next request.
        /// </summary>
        int m_StartingRow;                      // Start hi-lite at this line       
        /// <summary>
        /// Last shown index, inclusive. With 20 rows, a start of 16 and 8 rows per page, Populate
        /// sets it to min(24, 20) - 1 = 19.
        /// </summary>
        int m_EndingRow;                        // End hi-lite at this line
        /// <summary>
        /// Always dataset.Tables[0] after a Reload. Rows are displayed and addressed for Delete and
        /// Update in this table's order.
        /// </summary>
        DataTable datatable;                    // Data we're editing
        /// <summary>
        /// Wraps datatable with no row filter, so its Count equals the row count. DoFind sorts it
        /// for searching without changing datatable's order.
        /// </summary>
        DataView dataview;                      // View on datatable
        /// <summary>
        /// HTML fragments, each ending in a line break. ShowErrorList copies the whole text into
        /// LastError.
        /// </summary>
        StringBuilder ErrorList;                // Errors

        // User-settable style items.  Some have to be defered until rendering,
        // so we keep them in styles until then.

        StyleItem m_TableStyle;
        /// <summary>
        /// The fallback chain between these items is wired in the constructor. A style or class
        /// left unset on one item is taken from the item it falls back to.
        /// </summary>
        StyleItem                               // Fall back to table styles
            m_HeadlineStyle,                    // Normal at top
            m_KeyHeadlineStyle,                 // Pink for indexed columns
            m_ItemStyle,                        // Normal rows
            m_SelectedStyle,                    // Selected row
            m_ErrorStyle,                       // Error
            m_FooterStyle,                      // Footer
            m_ErrorMessageStyle;                // Last error message

        // Style class to manage styles

        class StyleItem {
            /// <summary>
            /// Null only at the root of a chain. That is where the Effective lookups stop.
            /// </summary>
            StyleItem FallBack;                 // If no style, use this one
            string cssClass=null;               // CSS class for this style
            string style=null;                  // Traditional style  for this style

            /// <summary>
            /// The fallback is fixed at construction, and only the Style and CSS strings change
            /// afterwards.
            /// </summary>
            public StyleItem( StyleItem fallback) {
                FallBack = fallback;            // Save for later
            }

            /// <summary>
            /// The getters and setters store the raw string. Nothing is resolved or applied until
            /// SetStyle runs during Populate or a Render method.
            /// </summary>
            public string CSS {
                get {
                    return cssClass;            // Return last set value
                }

                set {
                    cssClass = value;           // Save for later
                }
            }

            public string Style {
                get {
                    return style;               // Return last set value
                }

                set {
                    style = value;              // Save for runtime
                }
            }

            // Return  css class
            string EffectiveCSS {
                get {
                    // Null and empty both count as unset, so an empty class name falls through to
                    // the parent. For example, with ErrorClass unset and SelectedClass "sel",
                    // error cells get class "sel".
                    string ret = cssClass ?? ""; // Set?
                    if ( ret != "" || FallBack == null ) // Or at top level
                        return ret;             // Yes, return it
                    else
                        return FallBack.EffectiveCSS; // No, check lower levels
                }
            }

            // Return style
            string EffectiveStyle {
                get {
                    // Same walk as EffectiveCSS, applied to the inline style string. The result is
                    // never null, because every path ends in a non-null string.
                    string ret = style ?? "";   // Set?
                    if ( ret != "" || FallBack == null ) // Or at top level
                        return ret;             // Yes, return it
                    else
                        return FallBack.EffectiveStyle; // No, check lower levels
                }
            }

            // Set style attributes in control
            public void SetStyle( WebControl control ) {
                // CssClass is always assigned, possibly as an empty string, so the class that is
                // shown is always the resolved one.
                control.CssClass = EffectiveCSS; // Set css if any
                string Style = EffectiveStyle; // Get inherited
                if ( Style == null ) // If no style
                    return;             // Quit

                CssStyleCollection collection = control.Style; // Where to save
                // "color: red; width: 4px;" splits into "color: red", " width: 4px" and a trailing
                // empty spec. The empty spec fails the two-part test below and is skipped.
                string[] strings = Style.Split( ";".ToCharArray() );

                foreach ( string str in strings ) { // Look at each spec
                    // Only specs with exactly one colon are applied. "a:b:c" yields three parts
                    // and is skipped entirely.
                    string[] components = str.Split( ":".ToCharArray() );
                    if ( components.Length == 2 ) {     // If have att:value
                        string att = components[0].Trim(); // Get att name
                        string val = components[1].Trim(); // and value
                        if ( att != "" && val != "" ) { // Any nonblank?
                            // An exception from setting one attribute is swallowed, so the
                            // remaining specs are still applied.
                            try {
                                control.Style[att] = val; // Set in collection
                            }
                            catch {
                                // do nothing, just ignore
                            }
                        } // Any nonblank
                    } // Have valid spec
                } // Looking at each attribute
            } // SetStyle
        } // End of class StyleItem

        //  Set local defaults
        //
        public
        EditTable() {
            // View state carries the connection string, SQL, provider, table name, selected row,
            // append flag, start row and last error across postbacks.
            EnableViewState = true;         // Want view state
            // The first in each case inherits from Table.  If we generate a table
            // with specific styles, the row styles inherit from the table.
            // If we use a CSS class instead, each row needs one.

            // Row styles.  Headlines fall back to m_TableStyle (until
            // set differently.  ErrorMessageStyle falls back to HeadlineStyle.
            // The rest of the rows fall back to m_TableStyle.
            // If the user-settable properties are not set, they inherit from the falls
            // back. 
            m_TableStyle = new StyleItem( null );
            // Headline, and below it error message, key headline and footer, all resolve back to
            // the table style when unset.
            m_HeadlineStyle = new StyleItem( m_TableStyle );
            m_ErrorMessageStyle = new StyleItem( m_HeadlineStyle );
            m_KeyHeadlineStyle = new StyleItem( m_HeadlineStyle );
            m_FooterStyle = new StyleItem( m_HeadlineStyle );
            m_ItemStyle = new StyleItem( m_TableStyle );
            // Selected rows fall back to the item style, not directly to the table.
            m_SelectedStyle = new StyleItem( m_ItemStyle );
            // Error cells fall back to the selected style and then to the item style. An unset
            // ErrorClass therefore makes error cells look like the rest of the edit row.
            m_ErrorStyle = new StyleItem( m_SelectedStyle );
        }

        // Provide interface to errors
        //
        [Browsable(true)]
        public event EventHandler Error_Changed;

        /// <summary>
        /// Runs on every request, postbacks included. It rebuilds the rows and their buttons with
        /// the same IDs before ASP.NET raises button click events, and those handlers then redraw
        /// or reload again.
        /// </summary>
        protected override void OnLoad (EventArgs e) {
            base.OnLoad (e);
            Refresh ();                     // Make table appear
        }

        protected override void OnUnload (EventArgs e) {
            // The connection opened during Refresh is kept for the whole request so click handlers
            // can use it, and it is released here.
            if ( conn != null ) conn.Close( true ); // Release connection at end of request
            base.OnUnload (e);
        }

        // Redisplay the table.  Remove anything there, open the database
        // if not open, get the data, and redo the table.
        //
        public 
        new void Refresh() {
            try {
                // Setting it to "" raises Error_Changed only when the stored text was different.
                LastError = "";              // Clear the old error if any
                ErrorList = new StringBuilder(); // Clear list of all errors
                // Removes every row first, so repeated Refresh calls within one request never
                // stack tables.
                this.Controls.Clear();          // Start from scratch!
                    // Open connection if needed
                if ( conn == null ) {
                    // OpenConnection may already have assigned conn before failing. Nulling it
                    // makes the next Refresh try again rather than use a half-opened connection.
                    if ( ! OpenConnection() ) { // Get connection
                        conn = null;             // Don't use nonworker
                        ShowErrorList();        // Report errors recorded
                        return ;                // Error already recorded
                    }
                    // A new connection means any cached tables are dropped, so Reload queries
                    // again through it.
                    dataset.Tables.Clear();
                }
                    // Now there is a connection - open local tables if needed
                if ( ! Reload() ) {          // Reload fresh data
                    ShowErrorList();        // Report errors recorded
                    return ;                // appropriate errors handled
                }
                    // We have the latest data
                DoFind();                   // start at findee if any
                Populate();                 // Draw the table
            }
            catch ( Exception e ) {     // In case of error
                this.Controls.Clear();
                ErrorList.Append (
                    string.Format( 
                        "Unexpected error during refresh: '{0}'<br/>\r\n",
                        e.Message ) );
                ShowErrorList();
            }
        }

        // Errors recorded in ErrorList become the last error and,
        // if wanted, a row of their own
        void ShowErrorList() {
            // Assigning LastError raises Error_Changed when the accumulated text differs from the
            // stored one.
            LastError = ErrorList.ToString();
            // Refresh has already cleared the controls, so on failure this single-cell row is the
            // whole table.
            if ( ShowErrors ) {
                TableRow tr = new TableRow();   // Make row
                TableCell tc = new TableCell(); // And one cell
                m_ErrorMessageStyle.SetStyle( tc ); // Set style
                tc.Text = LastError;            // Show the messages
                tr.Cells.Add(tc);
                Rows.Add(tr);
            }
        }
 
        // Set up connection used to access database
        //
        bool OpenConnection() {
            try {
                // Starts a fresh error list, which replaces the one Refresh just created.
                ErrorList = new StringBuilder(); // Init error return
                // All three checks run before any return, so the user sees every missing setting
                // at once. TableSQL is checked here even though Reload is the one that uses it.
                if ( (ConnectionString ?? "") == "" )
                    ErrorList.Append( "Connection string not set<br/>\r\n" );
                if ( (DataProvider ?? "") == "" ) 
                    ErrorList.Append( "Data provider name not set<br/>\r\n" );
                if ( (TableSQL ?? "") == "" )
                    ErrorList.Append( "Table SQL statement not set<br/>\r\n" );
                if ( ErrorList.Length == 0 ) {
                    // conn is assigned before Open. If opening fails, the field holds an unopened
                    // connection until Refresh nulls it.
                    conn = new DataConnection( ConnectionString , DataProvider ); // Make connection
                    try {
                        conn.Open();            // Open the connection
                    }
                    catch ( Exception e ) {
                        ErrorList.Append(
                            string.Format(
                                "Exception opening database connection: '{0}'<br/>\r\n",
                                e.Message ) );
                        return false;           // Return to caller
                    }
                    // A failure can appear either as an exception or as the IsError flag with HTML
                    // text in ErrorHTML, so both are checked.
                    if ( conn.IsError ) {        // If some error 
                        ErrorList.Append(
                            string.Format( 
                                "Error opening database connection: '{0}'<br/>\r\n" , conn.ErrorHTML ) );
                        return false;           // Return to caller
                    }
                    return true ;               // No problem so far
                }
                else
                    return false ;
                }
                catch (Exception e ) {
                ErrorList.Append(
                    string.Format( 
                        "Unexpected exception opening database connection: '{0}'<br/>\r\n" , e.Message ) );
                return false;
            }
        }

        // Undo anything we've done so far
        //
        public void Clear() {
            // The DataProvider and TableSQL setters refresh the table when their value changes.
            // After Clear, the control can therefore show the "not set" messages when ShowErrors
            // is on.
            DataProvider = null;
            ConnectionString = null;
            TableSQL = null;
            TableName = null;
            dataset.Tables.Clear();
            }

        // Connection string - even some holds
        //
        [
        Browsable(true), 
        Category("Data"),
        Description("Connection string for table"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string ConnectionString {
            get {
                // Returns null when the key was never set or holds something other than a string.
                return GetViewStateString( "ConnectionStr" );
            }

            set {
                // Changing only the connection string does not close an open connection or clear
                // cached data. Only a changed DataProvider forces a reconnect.
                ViewState["ConnectionStr"] = value;
            }
        }

        // Data provider.  Everything must fall back on this!
        //
        [
        Browsable(true), 
        Category("Data"),
        Description("Data provider name"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string DataProvider {
            get {
                return GetViewStateString( "Provider" );
            }

            set {
                string current = null;      // No current if non string
                object obj = ViewState["Provider"]; // get from view state
                if ( obj is string )        // Want string value
                    current = (string)obj; // Value must be string
                // String comparison is by value, so assigning the same provider again does nothing
                // and does not redraw.
                if ( value != current ) {   // Skip if same as before
                    ViewState["Provider"] = value; // Record in view state
                    // Resets the selected row and sends the page to the top before Refresh runs,
                    // so the new data is shown from the first row with nothing in edit.
                    Repopulate();           // Restart things
                    if ( conn != null ) conn.Close( true ); // Release old connection
                    // With conn null, Refresh opens a new connection with the new provider and
                    // clears the cached tables.
                    conn = null;            // Get rid of old connection
                    Refresh();              // regen table
                }
            }
        } //  End of DataProvider

        // SQL statement to edit.  Used to determine column names & types
        //
        [
        Browsable(true), 
        Category("Data"),
        Description("SQL statement of recordset to display"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string TableSQL {
            get {
                return GetViewStateString( "TableSQL" );
            }

            set {
                string current = null;      // No current if non string
                object obj = ViewState["TableSQL"]; // get from view state
                if ( obj is string )        // Want string value
                    current = (string)obj; // Value must be string
                // An unchanged SQL string causes no reload.
                if ( value != current ) {   // Skip if same as before
                    ViewState["TableSQL"] = value; // Record in view state
                    Repopulate();           // Restart things
                    // Clears cached tables so Reload queries again even though the connection is
                    // kept.
                    dataset.Tables.Clear();
                    Refresh();              // regen table
                }
            }
        }

        [
        Browsable(true), 
        Category("Data"),
        Description("Name of table to post to"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string TableName {
            get {
                return GetViewStateString( "TableName" );
            }

            set {
                    // Only stored. It is the table Delete, Update and Add write to, and it is
                    // passed to the custom adapter lookup in Reload.
                    ViewState["TableName"] = value;
                }
            }

        [
        Browsable(true), 
        Category("Appearance"),
        Description("CSS class for table"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string TableClass {
            get {
                // Styling properties are kept in plain fields, not view state, so they take effect
                // only when set on every request, as markup attributes are.
                return m_TableStyle.CSS;
            }

            set {
                m_TableStyle.CSS = value; // Table's style name is CSS
            }
        } // TableClass

        // Style for table
        [
        Browsable(true), 
        Category("Appearance"),
        Description("Style for table"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string TableStyle {
            get {
                return m_TableStyle.Style;
            }

            set {
                // Applied to the Table control itself by Populate, and inherited by any row style
                // left unset.
                m_TableStyle.Style = value; // Let table's picker handle thlis
            }
        } // TableStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("CSS class for headline row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string HeadlineClass {
            get {
                return m_HeadlineStyle.CSS;
            }

            set {
                m_HeadlineStyle.CSS = value;// Let table's picker handle thlis
            }
        } // HeadlineStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("Style for headline row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string HeadlineStyle {
            get {
                return m_HeadlineStyle.Style;
            }

            set {
                m_HeadlineStyle.Style = value;// Let table's picker handle thlis
            }
        } // HeadlineStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("CSS class for key item headline row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string KeyHeadlineClass {
            get {
                return m_KeyHeadlineStyle.CSS;
            }

            set {
                // Used only for headline cells of columns the validator reports as key columns.
                m_KeyHeadlineStyle.CSS = value;// Let table's picker handle thlis
            }
        } // KeyHeadlineStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("Style for key headline row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string KeyHeadlineStyle {
            get {
                return m_KeyHeadlineStyle.Style;
            }

            set {
                m_KeyHeadlineStyle.Style = value;// Let table's picker handle thlis
            }
        } // KeyHeadlineStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("CSS class for body lines"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string ItemClass {
            get {
                return m_ItemStyle.CSS;
            }

            set {
                // Used for ordinary data rows and their Edit and Delete cells.
                m_ItemStyle.CSS = value;// Let table's picker handle thlis
                }
        } // ItemClass

        [
        Browsable(true), 
        Category("Appearance"),
        Description("Style for body rows"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string ItemStyle {
            get {
                return m_ItemStyle.Style;
                }

            set {
                m_ItemStyle.Style = value;// Let table's picker handle thlis
            }
        } // ItemStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("CSS class for selected row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string SelectedClass {
            get {
                return m_SelectedStyle.CSS;
                }

            set {
                // Used for the row being edited or added, and for the cells of its OK and Cancel
                // buttons.
                m_SelectedStyle.CSS = value;// Let table's picker handle thlis
                }
        } // SelectedClass

        [
        Browsable(true), 
        Category("Appearance"),
        Description("style string for selected row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string SelectedStyle {
            get {
                return m_SelectedStyle.Style;
                }

            set {
                m_SelectedStyle.Style = value;// Let table's picker handle thlis
                }
        } // SelectedStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("CSS class for column with error"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string ErrorClass {
            get {
                return m_ErrorStyle.CSS;
                }

            set {
                // Used for cells in the edit or add row whose column failed SaveValue on the last
                // submit.
                m_ErrorStyle.CSS = value;// Let table's picker handle thlis
                }
        } // ErrorClass

        [
        Browsable(true), 
        Category("Appearance"),
        Description("style string for column with error"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string ErrorStyle {
            get {
                return m_ErrorStyle.Style;
                }

            set {
                m_ErrorStyle.Style = value;// Let table's picker handle thlis
                }
        } // ErrorStyle

        [
        Browsable(true), 
        Category("Appearance"),
        Description("CSS class for footer row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string FooterClass {
            get {
                return m_FooterStyle.CSS;
                }

            set {
                // Used for all three footer cells: Prev, Next and the Find area.
                m_FooterStyle.CSS = value;// Let table's picker handle thlis
                }
        } // FooterClass

        [
        Browsable(true), 
        Category("Appearance"),
        Description("Style for footer row"),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public string FooterStyle {
            get {
                return m_FooterStyle.Style;
                }

            set {
                m_FooterStyle.Style = value;// Let table's picker handle thlis
                }
        } // FooterStyle

        [
        Browsable(true), 
        Category("Behavior"),
        Description("Number of rows per page"),
        DefaultValue(8),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public int RowsPerPage {
            get {
                // Held in a field, not view state, so it falls back to 8 on each request unless
                // set again.
                return m_RowsPerPage;
            }

            set {
                // Only a real change resets paging. Repopulate clears the selection and returns to
                // the first row.
                bool doit = value != m_RowsPerPage; // Reset display mode?
                m_RowsPerPage = value;
                if ( doit )                 // Yes
                    Repopulate();           // Reset generation to top
            }
        }

        [
        Browsable(true), 
        Category("Behavior"),
        Description("Allow edit on table"),
        DefaultValue(true),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public bool AllowEdit {
            get {
                // Controls the Edit button in each row and the OK and Cancel buttons of the edit
                // row. It also decides whether Populate reserves the two button columns.
                return m_AllowEdit;
                }

            set {
                m_AllowEdit = value;        // Save 
                }
        } // AllowEdit

        [
        Browsable(true), 
        Category("Behavior"),
        Description("Allow delete on table"),
        DefaultValue(true),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public bool AllowDelete {
            get {
                // RenderRow adds the Delete button only inside its AllowEdit branch, so this flag
                // has effect only when AllowEdit is also true.
                return m_AllowDelete;
                }

            set {
                m_AllowDelete = value;      // Save 
                }
        } // AllowDelete

        [
        Browsable(true), 
        Category("Behavior"),
        Description("Allow add to table"),
        DefaultValue(true),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public bool AllowAdd {
            get {
                // Backed by m_AllowInsert. The Add button appears only when no row is selected and
                // no add is in progress.
                return m_AllowInsert;
                }

            set {
                m_AllowInsert = value;      // Save 
                }
        } // AllowAdd

        [
        Browsable(true), 
        Category("Behavior"),
        Description("Allow find in table"),
        DefaultValue(true),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public bool AllowFind {
            get {
                // When false, the footer's third cell holds only a blank in place of the Find
                // button and box.
                return m_AllowFind;
                }

            set {
                m_AllowFind = value;      // Save 
                }
        } // AllowFind

        [
        Browsable(true), 
        Category("Behavior"),
        Description("Set to show errors in loading table"),
        DefaultValue(true),
        PersistenceMode(PersistenceMode.Attribute)
        ]
        public bool ShowErrors {
            get {
                // When false, load errors still reach LastError and Error_Changed, but no error
                // row is drawn.
                return m_ShowErrors;
                }

            set {
                m_ShowErrors = value;      // Save 
                }
        } // ShowErrors

        public string LastError {
            get {
                // Persisted in view state, so the message from a failed action stays readable on
                // the next postback.
                return GetViewStateString( "LastError" ) ;
            }

            set {
                string old = GetViewStateString( "LastError" ) ;
                // The event fires only on a real change. On a first Refresh the stored value is
                // null, so setting "" still differs and fires once.
                if ( old != value ) {       // Ignore if same as old
                    ViewState["LastError"] = value ;
                    if ( Error_Changed != null ) {
                        Error_Changed( this , EventArgs.Empty );
                    }
                }
            }
        }

        /// <summary>
        /// Not persisted. Only Find_Click sets it, for the request in which the Find button was
        /// pressed.
        /// </summary>
        string findee = null;   // Last string to find to
        int m_TableBorder = 1 ; // One pixel border - not in styles
        int m_RowsPerPage = 8 ; // Show $ rows after last headline
        bool m_AllowEdit = true ; // Allow edits
        bool m_AllowInsert = true ; // Allow Inserts
        bool m_AllowDelete = true ; // Allow deletes
        bool m_AllowFind = true ; // Allow find
        bool m_ShowErrors = true ; // Show errors

        /// <summary>
        /// Opened by OpenConnection, closed in OnUnload, and also closed when DataProvider changes.
        /// </summary>
        DataConnection conn = null ; // Want only one connection
        /// <summary>
        /// A fresh DataSet is created with each control instance, so every request queries once.
        /// Within a request, its having tables is what tells Reload to skip the query, and every
        /// write path clears it to force a re-read.
        /// </summary>
        DataSet dataset = new DataSet () ; // Where to keep the recordset being edited

        public 
        Assembly CallingAssembly {
            set {
                // The adapter list lives in a field, so this must be set on every request for
                // custom adapters to apply.
                CustomAdapterList = CustomAdapters.GetAdapters( value );
                // Clearing the cached tables makes Reload rebuild columnAdapters with the new
                // list.
                dataset.Tables.Clear();
                Refresh();
            }
        }

        // Adapters for custom data types
        List<CustomAdapterInfo> CustomAdapterList = new List<CustomAdapterInfo>();
        

        // Logical row being edited - not the same as the row displayed
        // if the table is not scrolled all the way to the top
        int CurrentRow {
            get {
                // Offset within the shown page, not a datatable index, with -1 meaning none. An
                // absent key reads as 0, which is the first shown row. The -1 value comes only
                // from Repopulate, Cancel_Click or a successful update.
                return GetViewStateInt( "CurrentRow" );
            }

            set {
                ViewState["CurrentRow"] = value;
            }
        }
        bool Appending {
            get {
                // An absent key reads as false, meaning not adding.
                return GetViewStateBool( "Append" );
            }

            set {
                ViewState["Append"] = value;
            }
        }

        /// <summary>
        /// Leaves Appending and the cached data untouched. It only clears the selection and resets
        /// paging to the top, both in the field and in view state.
        /// </summary>
        void Repopulate() {
            CurrentRow = -1 ;       // Nothing selected
            m_StartingRow = 0 ;     // Start from top
            ViewState["StartRow"] = m_StartingRow ;
        }
        
        // Create table from current data and table modification variables
        //
        void Populate() {
            // Needs columnNames, validator and datatable from a successful Reload. Click handlers
            // call it after OnLoad's Refresh has built them.
            Controls.Clear() ;                      // Remove any existing
            // Written on every draw, so Prev, Next and Find positions survive to the next postback
            // through Reload.
            ViewState["StartRow"] = m_StartingRow ; // Remembered for postbacks
            m_TableStyle.SetStyle(this);            // Set any style information
            totalColumns = columnNames.Length;      // Min # of columns
            TableRow tr;                            // Work row
            TableCell tc;                           // Cells in that row
            Button b;                               // Buttons
            // With 5 data columns and AllowEdit, totalColumns is 7. The footer then has two
            // one-column button cells and a third cell spanning 5.
            if ( AllowEdit || Appending )           // Room for button columns
                totalColumns += 2;
            // Create table and headline
            tr = new TableRow();                    // Add headline line
            if ( AllowEdit || AllowDelete || AllowAdd ) { // Generate edit column
                tc = new TableCell();           // At least this cell
                m_HeadlineStyle.SetStyle( tc ); // Set style
                tc.Text = "&nbsp;";         // To hold adds & combine
                tc.ColumnSpan = 2;          // With current edit row
                // Shows the Add button only in the idle state. Otherwise the cell is labelled with
                // the current mode, or left blank.
                if ( AllowAdd && CurrentRow == -1 && ! Appending ) {
                    // Add append button instead of & if 
                    b = new Button();
                    b.Text = "Add";
                    b.ID = "bAdd";
                    b.Click += new EventHandler( Append_Click );
                    tc.Controls.Add(b);
                }
                else {
                    if ( Appending ) {
                        tc.Text = "Add Row";
                    }
                    else {
                        if ( CurrentRow != -1 )  {
                            tc.Text = "Edit Row";
                        }
                    }
                }
                tr.Cells.Add(tc);               // And save cell on row
            } // Building extra for edit column

            foreach ( string label in columnNames ) { // Generate headlines
                tc = new TableCell();       // New cell
                // A key column's headline uses the key headline style, which falls back to the
                // normal headline style when unset.
                if ( validator.IsKeyColumn( label )) {
                    m_KeyHeadlineStyle.SetStyle( tc ); // Key headline for indexed
                }
                else {
                    m_HeadlineStyle.SetStyle( tc ); // Normal headline for unindexed
                }
                tc.Text = label;            // Set up the headline
                tr.Cells.Add(tc);           // And save cell on row
                }
            Rows.Add(tr);                   // Save headline row

            int offset = 0 ;
            // In add mode, only the headline and the entry row are drawn. No data rows and no
            // footer are built, since both are inside the else branch.
            if ( Appending ) {              // Special row for appending?
                RenderAppendRow();          // Generate
            }
            else {                          // No, generate downloaded rows
                // Min caps the page at the last row. An empty table gives -1, so the loop draws no
                // rows.
                m_EndingRow = Math.Min( m_StartingRow + RowsPerPage, datatable.Rows.Count ) - 1;
                try {
                    for ( int rownum = m_StartingRow; rownum <= m_EndingRow ; rownum++ ) { // Generate rows
                        DataRow dr = datatable.Rows[rownum];
                        object[] values = dr.ItemArray;
                        // offset is page-relative. With a start of 8 and CurrentRow 2, datatable
                        // row 10 is drawn as the edit row.
                        if ( offset == CurrentRow ) // Do edit row
                            RenderEditRow( offset , values );
                        else
                            RenderRow( offset ,values );
                        offset++ ;              // Displayed row count
                    } // For each row in this view
                }
                catch ( Exception e ) {
                    // A failure stops the remaining rows, but the footer is still built below. The
                    // message goes to LastError without an error row.
                    LastError = "Exception rendering data rows: " + e.Message ;
                    }

                // Generate buttons at bottom
                int ncols = totalColumns ;      // Need spare & wide button cells
                tr = new TableRow();            // Make row

                tc = new TableCell();           // First button cell
                m_FooterStyle.SetStyle( tc );   // Sam style as rest of footer
                // Prev appears only when the page does not start at row 0.
                if ( m_StartingRow != 0 ) {     // If can go back
                    b = new Button();           // Not at TOP, go backwards a page
                    b.Text = "Prev";
                    b.ID = "etPrev";
                    b.Click += new EventHandler( Prev_Click );
                    tc.Controls.Add(b);
                }
                else
                    tc.Text = "&nbsp;";         // Splitter
                tr.Cells.Add(tc);               // Save in row
                ncols--;

                tc = new TableCell();           // Second button cell
                m_FooterStyle.SetStyle( tc );   // Sam style as rest of footer
                // Next appears only while rows remain after the last one shown. With 20 rows and
                // an ending row of 19, it is hidden.
                if ( m_EndingRow < dataview.Count - 1 ) { // If can go more
                    b = new Button();           // Not at bottom, advance
                    b.Text = "Next";
                    b.ID = "etNext";
                    b.Click += new EventHandler( Next_Click );
                    tc.Controls.Add(b);
                }
                else
                    tc.Text = "&nbsp;";         // Splitter
                tr.Cells.Add(tc);               // Save in row
                ncols--;
                
                tc = new TableCell();           // Third button cell
                m_FooterStyle.SetStyle( tc );   // Same style as rest of footer
                // totalColumns minus the two single-column cells above, so the footer matches the
                // width of the rows.
                tc.ColumnSpan = ncols ;         // Extra columns
                if ( AllowFind ) {              // Add some room for stuffing
                    b = new Button();           // Find button
                    b.ID = "etFind";
                    b.Text = "Find";
                    b.Click += new EventHandler( Find_Click );
                    tc.Controls.Add(b);
                    Literal sep = new Literal();// Add some space
                    sep.Text = "&nbsp;&nbsp;";
                    tc.Controls.Add(sep);
                    TextBox tb = new TextBox(); // And a box
                    tb.Width = Unit.Pixel(80);  // Wide ?
                    tb.ID = "tFind";
                    // Its text is read straight from the posted form by Find_Click through
                    // Setting("tFind"), not from the control.
                    tb.EnableViewState = false;
                    tc.Controls.Add(tb);            // Save in row
                }
                else
                    tc.Text = "&nbsp;";         // Splitter
                tr.Cells.Add(tc);               // Save in row
                Rows.Add(tr) ;                  // Members need to be in the rows
            } // End of adding rows to table
        } // End of populate

        // Generate an edit row with appropriate styles
        void 
        RenderEditRow( int line , object[] values ) {
            TableRow tr = new TableRow();       // Make row
            TableCell tc;               // And cell we need
            Button b;

            // Without AllowEdit, the edit row has no OK or Cancel cells and shows only the input
            // controls.
            if ( AllowEdit ) {                  // Generate edit column
                tc = new TableCell();           // Allocate cell
                m_SelectedStyle.SetStyle( tc ); // Set style
                b = new Button();               // Allocate button
                b.Text = "OK";                  // To commit for this row
                // The trailing row offset lets NumberSuffix recover which row the OK button
                // belongs to.
                b.ID = "eUp" + line.ToString(); // id indicates row #
                b.Click += new EventHandler( Update_Click );    // Record click
                tc.Controls.Add(b);             // Save button in cell
                tr.Cells.Add(tc);               // And save cell on row

                tc = new TableCell();           // Allocate cell
                m_SelectedStyle.SetStyle( tc ); // Set style
                b = new Button();               // Allocate button
                b.Text = "Cancel";              // To cancel
                b.ID = "eCan" + line.ToString(); // id indicates row #
                b.Click += new EventHandler( Cancel_Click );    // Record click
                tc.Controls.Add(b);             // Save button in cell
                tr.Cells.Add(tc);               // And save cell on row
                } // Adding extra row for delete/edit

            int col = 0 ;
            // Works by position across values, columnNames, ColumnErrors and columnAdapters. The
            // data columns must line up with the validator's column list, and both come from
            // TableSQL.
            foreach ( object tvalue in values ) {
                string label = columnNames[col] ;
                tc = new TableCell();
                if ( ColumnErrors[col] )    // Mark error columns
                    m_ErrorStyle.SetStyle( tc );// Set style
                else
                    m_SelectedStyle.SetStyle( tc );// Set style
                object value = tvalue ;     // We can modify this
                // A value posted from the previous submit, such as after a rejected save, replaces
                // the stored value so the user's input is kept. On first entering edit mode there
                // is no such form key, so the stored value is used.
                string text = Setting( "Edit" , col );
                value = text ?? value ;     // Use one passed in if any
                Control c = columnAdapters[col].EditValue( value ) ;
                // This ID, joined to the table's UniqueID and IdSeparator, is the form key that
                // Setting("Edit", col) reads back.
                c.ID = "Edit" + col.ToString();
                tc.Controls.Add(c);
                tc.HorizontalAlign = c is CheckBox ? HorizontalAlign.Center : HorizontalAlign.Left ;
                tr.Cells.Add(tc);           // And save cell on row
                col++ ;
            } // For each item
            Rows.Add(tr);                   // Save edit row
        } // End of render edit row

        // Generate the adding row
        void 
        RenderAppendRow() {
            TableRow tr = new TableRow();       // Make row
            TableCell tc;               // And cell we need
            Button b;

            // The add row always has OK and Cancel cells whatever AllowEdit says. This matches
            // Populate adding 2 columns whenever Appending is set.
            tc = new TableCell();           // Allocate cell
            m_SelectedStyle.SetStyle( tc ); // Set style
            b = new Button();               // Allocate button
            b.Text = "OK";                  // To commit for this row
            b.ID = "eApp";                  // id indicates adding
            b.Click += new EventHandler( AppendOK_Click );    // Record click
            tc.Controls.Add(b);             // Save button in cell
            tr.Cells.Add(tc);               // And save cell on row

            tc = new TableCell();           // Allocate cell
            m_SelectedStyle.SetStyle( tc ); // Set style
            b = new Button();               // Allocate button
            b.Text = "Cancel";              // To cancel
            b.ID = "eAppCan" ; // id indicates canceling add
            b.Click += new EventHandler( Cancel_Click );    // Record click
            tc.Controls.Add(b);             // Save button in cell
            tr.Cells.Add(tc);               // And save cell on row

            for ( int col = 0 ; col < columnNames.Length ; col++ ) {
                tc = new TableCell();
                if ( ColumnErrors[col] )    // Mark error columns
                    m_ErrorStyle.SetStyle( tc );// Set style
                else
                    m_SelectedStyle.SetStyle( tc );// Set style
                string text = Setting( "Edit" , col );
                // Starts from the posted text, which is null on the first show, so a rejected add
                // keeps what the user typed.
                Control c = columnAdapters[col].EditValue( text, true );
                c.ID = "Edit" + col.ToString();
                tc.Controls.Add(c);
                tc.HorizontalAlign = c is CheckBox ? HorizontalAlign.Center : HorizontalAlign.Left ;
                tr.Cells.Add(tc);           // And save cell on row
                } // For each item

            Rows.Add(tr);                   // Save adding row
        } // End of RenderAppendRow

        // Render a row of rowno with values
        void 
        RenderRow( int line , object[] values ) {
            TableRow tr = new TableRow();   // Make row
            Button b;
            TableCell tc;                   // And put it in a cell

            if ( AllowEdit ) {              // Generate delete/edit column
                tc = new TableCell();       // Make cell
                m_ItemStyle.SetStyle( tc ); // Set style
                b = new Button();           // Allocate button
                b.Text = "Edit";            // And invite edit
                // The trailing number is the page offset that Edit_Click and Delete_Click recover
                // through NumberSuffix.
                b.ID = "eRow" + line.ToString() ; // id indicates row number
                b.Click += new EventHandler( Edit_Click );  // Record click
                tc.Controls.Add( b );       // Can't add buttons to tr?
                if ( AllowDelete ) {        // Skip if no such option
                    tr.Cells.Add(tc);       // Save cell with edit
                    tc = new TableCell();   // And delete button separately
                    m_ItemStyle.SetStyle( tc ); // Set style
                    b = new Button();       // Allocate button
                    b.Text = "Delete";      // And invite delete
                    b.ID = "dRow" + line.ToString() ; // id indicates row number
                    b.Click += new EventHandler( Delete_Click );    // Record click
                    // The browser shows a confirm box, and returning false from it stops the
                    // postback, so Delete_Click never runs.
                    b.OnClientClick = "return confirm('Are you sure you want to delete this row?');";
                    tc.Controls.Add( b );   // Can't add buttons to tr?
                }
                else
                    tc.ColumnSpan = 2;      // Span of edit if no delete
                tr.Cells.Add(tc);           // Save in either case
                }

            int col = 0 ;
            foreach ( object value in values ) {    // One button wider
                tc = new TableCell();
                m_ItemStyle.SetStyle( tc ); // Set style
                // col advances together with values, so each value is shown by its own column's
                // adapter.
                Control c = columnAdapters[col++].DisplayValue(value);
                tc.Controls.Add(c);
                tc.HorizontalAlign = c is CheckBox ? HorizontalAlign.Center : HorizontalAlign.Left ;
                tr.Cells.Add(tc);           // And save cell on row
                }
            Rows.Add(tr);                   // Save normal row
        } // End of render row

        // Find the first posting of a key field that matches the input
        // data in findee

        void
        DoFind() {
            // Does nothing when findee is null. An empty string from Find_Click still searches.
            if ( findee != null ) {             // Of somthing wantec
                int fieldnumber = -1 ;              // No value yet
                // Picks the first column that the validator marks as a key and whose data type is
                // System.String. Without one, the search is skipped and the page stays where it
                // was.
                for ( int i = 0 ; i < columnNames.Length ; i++ ) {
                    string fieldName = validator.ColumnNames[i];
                    if ( validator.IsKeyColumn( fieldName ) && // The key column
                    validator.ColumnDataType(fieldName) == "System.String" ) {
                        fieldnumber = i ;   // Save its description
                        break;              // and leave
                    }
                }
                if ( fieldnumber != - 1 ) { // Did we find a sink?
                    // Sorts only the view. Populate keeps walking datatable in its own order,
                    // which is why the result is mapped back below.
                    dataview.Sort = columnNames[fieldnumber];
                    int lo = 0 ;            // Start search at top
                    int hi = dataview.Count - 1;// End at bottom
                    int curr;           // Start at middle
                    int found = -1 ;        // Assume no find

                    curr = (hi + lo)/2;
                    int limit = 20;     // Finest granularity
                    // lo and hi are inclusive bounds, and the loop stops once they are adjacent.
                    // limit allows at most 21 passes. For sorted values ant, bee, cat, dog and
                    // findee "cat": curr 1 "bee" compares greater, so lo becomes 1, then curr 2
                    // matches and found is 2.
                    while ( hi - lo > 1 && limit-- >= 0 ) { // Home in on argument
                        curr = ( hi + lo )/2;
                        int comp = String.Compare( 
                            findee ,        // This is what we seek
                            ( string ) dataview[curr].Row.ItemArray[fieldnumber]
                            );          // This is current field
                        if ( comp == 0 ) {  // Found what seek?
                            found = curr;   // Yes, remember this
                            break;          // and that is all
                        }
                        if ( comp > 0 ) // if found is "larger"
                            lo = curr ; // replace the bottom
                        else
                            hi = curr ; // else replace the top
                    }
                    // When there is no exact match, found is the first of lo and hi not below
                    // findee. For "bz" over ant, bee, cat, dog the loop ends with lo 1 and hi 2,
                    // and since "bz" is greater than "bee", found becomes 2, "cat".
                    if ( found == -1 ) {    // No sink, see if it's before or after
                        found = lo ;        // Know no sink, was lo or hi
                        if ( hi > lo && String.Compare( findee , (string) dataview[lo].Row.ItemArray[fieldnumber] ) > 0 )
                            found = hi ;   // Must all have been too low
                    }
                    // Converts the sorted position to a datatable index so the page begins at the
                    // found row. For an empty view, hi is -1, found is 0, and the start falls back
                    // to 0.
                    m_StartingRow = found < dataview.Count ? datatable.Rows.IndexOf( dataview[found].Row ) : 0 ; // Do it, in table order
                } // Found key column
            }
        } // DoFind

        // Event handlers for columns

        string Setting( string baseID ) {
            // Reads the raw posted field for a child control. For a table with UniqueID "et" and
            // "$" as separator, "Edit2" is read from "et$Edit2". It returns null when the field
            // was not posted.
            return System.Web.HttpContext.Current.Request.Form[this.UniqueID + this.IdSeparator + baseID] ;
        }

        string Setting( string baseID, int row ) {
            return Setting( baseID + row.ToString() );
        }

        int NumberSuffix( string ControlName ) {
            // Scans back over trailing digits. For "eRow12", spot stops at index 3 ('w'), and the
            // substring "12" parses to 12.
            int spot = ControlName.Length - 1; // Get suffix = row
            while ( spot >= 0 && Char.IsDigit( ControlName , spot ) )
                spot-- ;
            // A name that does not end in a digit throws, so every button ID that is parsed must
            // end in its row offset.
            if ( spot == ControlName.Length - 1 )
                throw new Exception(
                    string.Format( "ControlName {0} improperly formatted", ControlName ) );
            return int.Parse( ControlName.Substring( spot + 1 , ControlName.Length - spot - 1 ) );
        }

        void Append_Click( object sender, System.EventArgs e ) {
            // Stored in view state, so the next postback, with its OK or Cancel click, is still in
            // add mode.
            Appending = true;
            Populate();
        }

        void Edit_Click( object sender, System.EventArgs e ) {
            Button b = sender as Button ;   // Get Button that fired
            // Stores the page-relative offset taken from an ID such as "eRow3", which Populate
            // matches against its row offset.
            CurrentRow = NumberSuffix( b.ID );
            Populate();
        }

        void Delete_Click( object sender, System.EventArgs e ) {
            Button b = sender as Button ;   // Button that fired
            int line = NumberSuffix( b.ID );// Get selected line
            // Adds the page start restored by Reload to the offset, giving the datatable index of
            // the clicked row.
            DataRow tr = datatable.Rows[m_StartingRow + line] ; // Get row we want
            string whereClause = WhereClause( tr );
            // The key values come from WhereClause, and TableName is wrapped in square brackets.
            string SQL = string.Format( "Delete from [{0}] where {1}", TableName, whereClause );
            using ( DbCommand cmd = conn.NewCommand( SQL ) ) {
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                }
            // Clearing the cache makes Refresh query again, so the deleted row disappears. The
            // page start is taken from view state again.
            dataset.Tables.Clear();
            Refresh();                      // And repaint - resort offset, etc
        }

        void Prev_Click( object sender, System.EventArgs e ) {
            // Clamped at 0, so a partial first page still returns to the top.
            m_StartingRow = Math.Max( 0 , m_StartingRow - RowsPerPage );
            Populate();
        }

        void Next_Click( object sender, System.EventArgs e ) {
            // No upper clamp is needed here, because Next is drawn only while rows remain past the
            // current page.
            m_StartingRow += RowsPerPage ;
            Populate();
        }

        void Find_Click( object sender, System.EventArgs e ) {
            findee = Setting( "tFind" );        // Text in Find box
            // Missing or blank text becomes "". That sorts before any non-empty string, so the
            // search lands on the first row in key order.
            if ( ! ( findee != null && ! ( findee.Trim() == "" ) ) )
                findee = "" ;
            DoFind();                   // With results in findee
            Populate();                     // Redraw table with new find
}

        void Update_Click( object sender, System.EventArgs e ) {
            Button b = sender as Button ;   // Button that fired
            string error;
            int line = NumberSuffix( b.ID );// Get selected line
            DataRow tr = datatable.Rows[m_StartingRow + line] ; // Get row we want
            string whereClause = WhereClause( tr );
            SQLStatement stmt = new SQLStatement( conn , TableName );
            StringBuilder errorMessage = new StringBuilder();
            for ( int col = 0 ; col < columnNames.Length ; col++ ) {
                string name = columnNames[col];
                // Key columns are left out because they form the WHERE clause, and columns the
                // statement reports as not writeable are also left out.
                if ( ! stmt.IsKeyColumn( name ) && // Key columns are not updatable
                     stmt.ColumnIsWriteable( name ) ) { // jsut in case the types are right
                    String value = Setting( "Edit" , col );
                    // The adapter turns posted text into the value to store. An empty error string
                    // means it was accepted.
                    value = columnAdapters[col].SaveValue( value , out error );
                    if ( error == "" )
                        stmt.AddUpdateField( name , value ) ;
                    else {
                        // The error text is HTML-encoded because LastError is shown as cell HTML
                        // by ShowErrorList.
                        errorMessage.Append(name + ":" + HttpUtility.HtmlEncode( error ) + "<br/>");
                        ColumnErrors[col] = true;
                    }
                } // Only updateable fields
            } // For each item
            if ( errorMessage.Length > 0 ) {
                LastError = errorMessage.ToString();
                // CurrentRow is still set, so Populate redraws the same row in edit mode, with
                // flagged columns styled as errors and the posted values restored.
                Populate();
            }

            else {
                stmt.WhereClause = whereClause ;
                // Statement errors are checked before running it. On this path, and when Execute
                // fails, the table drawn during OnLoad stays on the page with only LastError
                // changed.
                if ( stmt.HasError ) {
                    LastError = stmt.Error;
                }
                else {
                    if ( ! stmt.Execute() ) {
                        LastError = stmt.Error;
                    }
                    else {
                        LastError = "" ;             // No error at all
                        // Leaves edit mode before reloading, so the updated row is shown as a
                        // normal row.
                        CurrentRow = -1;
                        dataset.Tables.Clear();     // Repaint will reload
                        Refresh();                      // And repaint - resort offset, etc
                    }
                }
            }
        } // End of Update_Click

        void AppendOK_Click( object sender, System.EventArgs e ) {
            // The statement is created and checked before any field is read, so a setup error
            // skips every conversion.
            SQLStatement stmt = new SQLStatement( conn , TableName );
            if ( stmt.HasError ) {
                LastError = stmt.Error;
            }
            else {
                StringBuilder errorMessage = new StringBuilder();
                for ( int col = 0 ; col < columnNames.Length ; col++ ) {
                    string name = columnNames[col];
                    String value = Setting( "Edit" , col );
                    // Unlike an update, key columns are included here when writeable, since a new
                    // row needs its key.
                    if ( stmt.ColumnIsWriteable( name ) ) {
                        string error;
                        // A null result from SaveValue is stored as an empty string, not left out.
                        value = columnAdapters[col].SaveValue(value,out error) ?? "";
                        if ( error == "" )
                            stmt.AddInsertField( name , value );
                        else {
                            errorMessage.Append(name + ":" + HttpUtility.HtmlEncode( error ) + "<br/>");
                            ColumnErrors[col] = true;
                        }
                    } // Only updateable fields
                } // For each item
                if ( errorMessage.Length > 0 ) {
                    LastError = errorMessage.ToString();
                    // Appending is still true, so Populate redraws the add row with the posted
                    // values and error styling.
                    Populate();
                }
                else {
                    if ( stmt.HasError ) {
                        LastError = stmt.Error;
                    }
                    else {
                        if ( ! stmt.Execute() ) {
                            LastError = stmt.Error;
                        }
                        else {
                            LastError = "" ;    // No error at all
                            dataset.Tables.Clear(); // Repaint will reload
                            // Add mode ends before Refresh, so the reloaded table is shown
                            // normally.
                            Appending = false;
                            Refresh(); // And show(minus new row)
                        }
                    }
                }
            }
        }

        void Cancel_Click( object sender, System.EventArgs e ) {
            // Leaves both add mode and edit mode. Populate then shows the normal page with the Add
            // button available again.
            Appending = false;
            CurrentRow = -1;
            Populate();
        }


        // Return a string naming key fields and values
        // for use in update or delete statements

        string WhereClause( DataRow row ) {
            string sep;
            StringBuilder sb = new StringBuilder();

            sb = new StringBuilder();       // Use to build wherE
            sep = "" ;

            // Reads row values by position, in step with columnNames. Every key column becomes one
            // "[name] = value" term, and terms are joined with " And ".
            for ( int i = 0 ; i < columnNames.Length ; i++ ) { // Getting key cols
                string colname = columnNames[i];
                if ( validator.IsKeyColumn( colname ) ) { // Part of key
                    string value = row[i].ToString() ; // value as a string
                    // The delimiter comes from the validator, so numeric keys can be written
                    // without quotes.
                    string delim = validator.ColumnDelimiter( colname );
                    // With a quote delimiter, quotes inside the value are doubled. A key "O'Brien"
                    // becomes [Name] = 'O''Brien'.
                    if ( delim == "'" )     // Quick fix for single quotes
                        value = value.Replace( "'" , "''" );
                    sb.Append(sep + "[" + colname + "] = " + delim + value + delim );
                    sep = " And ";          // And between these
                } // Part of key
            } // Convert key to string
            // Returns an empty string when no column is a key column.
            return sb.ToString() ;
        } // End of WhereClause

        public bool Reload() {
            // Tables left from an earlier Reload in this request mean the data is current, so no
            // query is made.
            if ( dataset.Tables.Count > 0 )     // If have some, don't grab again
                return true;
            try {
                // Clears any earlier connection error so the HasError check below reflects only
                // this validator.
                conn.ClearError();
                validator = new DbValidator( TableSQL , conn ) ;
                if ( validator.HasError ) {
                    ErrorList.Append(
                        string.Format( 
                            "Error creating validator: '{0}'<br/>\r\n" ,
                            conn.ErrorHTML )
                        );
                    return false;
                }
                DbDataAdapter ad = conn.NewDataAdapter( TableSQL );
                using ( ad ) {
                    dataset.Tables.Clear();     // Forget any old stuff
                    // Fill loads the query result into the DataSet, and the first table becomes
                    // datatable.
                    ad.Fill( dataset ) ;        // Build our data table
                    datatable = dataset.Tables[0];
                    ad.Dispose();               // All done
                    }
                // A new view is built for each load, so any sort left by DoFind starts over.
                dataview = new DataView( datatable );
                columnNames = validator.ColumnNames;
                int columns = columnNames.Length;
                string TableList = TableName;   // Named table name
                columnAdapters = new ITableAdapter[columns];
                ColumnErrors = new bool[columns];
                for ( int col = 0 ; col < columns ; col++ ) { // Build one for each column
                    string name = columnNames[col];
                    // A custom adapter matched on table and column name takes priority. The
                    // validator supplies the generic adapter when there is none.
                    ITableAdapter adapter = CustomAdapters.GetCustomAdapter( CustomAdapterList , validator, TableList, name ); // Get specific (only) if there is one
                    if ( adapter == null )                      // Not found, get generic
                        adapter = validator.ColumnTableAdapter(name);
                    columnAdapters[col] = adapter;
                    ColumnErrors[col] = false ; // No old errors
                }
                // Defaults to the top, then takes the start row Populate saved on the last draw,
                // if one was saved as an int.
                m_StartingRow = 0 ;             // Show from top
                // Get any start row from view state
                Object v = ViewState["StartRow"] ; // From view state
                if ( v is int )                 // If arrived OK
                    m_StartingRow = (int) v ;   // Start at remembered row
                return true;
                }
            catch ( Exception e ) {
                // Any failure while querying or building adapters is collected for ShowErrorList,
                // and Refresh stops drawing.
                ErrorList.Append(
                    string.Format( 
                        "Exception during reload: '{0}'<br/>\r\n" , e.Message )
                    );
                return false;
                }
        }

        // Return a string from the view state if possible
        string GetViewStateString( string key ) {
            // Returns null for an absent key or one of another type, so callers must handle null.
            Object ret = ViewState[key];
            if ( ret is string )
                return (string) ret;
            else
                return null ;
        }

        // Return an int from the view state if possible
        int GetViewStateInt( string key ) {
            // Returns 0 for an absent key or one of another type. CurrentRow relies on this.
            Object ret = ViewState[key];
            if ( ret is int )
                return (int) ret;
            else
                return 0 ;
        }

        // Return a bool from the view state if possible
        bool GetViewStateBool( string key ) {
            // Returns false for an absent key or one of another type.
            Object ret = ViewState[key];
            if ( ret is bool )
                return (bool) ret;
            else
                return false;
            }

        void Message(string message) {
            // Writes straight into the HTTP response, outside the control tree, so the text
            // appears at whatever point the response has reached.
            System.Web.HttpContext.Current.Response.Write(message + "<br/>");
            }
    } // End of class EditTable
} // End of namespace DORVORIA.Data.Common
