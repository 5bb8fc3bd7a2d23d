/*
 * Drives a WPF window that connects to a MySQL server, lists its databases and the tables of the
 * chosen one, and either copies the checked tables into an .xlsx workbook or loads rows from one
 * back into them. Connecting stores a server-only connection string. Picking a database replaces
 * it with one that names that database, and export and import open fresh connections from that
 * stored string on a worker thread. The table list is rebuilt as check boxes wrapped in Borders,
 * which the select-all logic and both actions read back. _isBulkSelecting stops the check-box
 * handlers from re-entering each other, and buttons are disabled during each background job and
 * re-enabled in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using MySql.Data.MySqlClient;

namespace MySqlExporter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the connection string that export and import use. It is server-only after
        /// connecting, then points at the chosen database once that database's tables have loaded.
        /// </summary>
        private string _connectionString = string.Empty;
        /// <summary>
        /// Name of the chosen database. It forms the default export file name and filters
        /// INFORMATION_SCHEMA by schema when import reads column names.
        /// </summary>
        private string _selectedDatabase = string.Empty;
        /// <summary>
        /// Set while one handler changes other check boxes, so the Checked/Unchecked events those
        /// changes raise return at once instead of recomputing state partway through a loop.
        /// </summary>
        private bool _isBulkSelecting;

        public MainWindow()
        {
            InitializeComponent();
        }

        // INFO PAGE NAVIGATION
        private void OpenWindow_Click(object sender, RoutedEventArgs e)
        {
            // Creates and shows a new non-modal About window on every click.
            About aboutWindow = new About();
            aboutWindow.Show();
        }

        // HELPERS
        private string BuildConnectionString(string database = "")
        {
            // Reads the connection fields on each call, so edits made after connecting take effect
            // on the next connect or database pick. A port that fails uint parsing, such as an
            // empty box or "abc", falls back to 3306. UseAffectedRows makes ExecuteNonQuery report
            // rows actually changed, which the upsert counters rely on to tell an unchanged
            // duplicate (0) from an insert (1) or an update (2).
            var builder = new MySqlConnectionStringBuilder
            {
                Server   = TxtServer.Text.Trim(),
                Port     = uint.TryParse(TxtPort.Text.Trim(), out var p) ? p : 3306,
                UserID   = TxtUserId.Text.Trim(),
                Password = TxtPassword.Password,
                Database = database,
                UseAffectedRows = true,
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Wraps a name in backticks and doubles any backtick inside it, so a table named a`b
        /// becomes `a``b` and stays a single identifier in the SQL text.
        /// </summary>
        private static string QuoteIdentifier(string name) => $"`{name.Replace("`", "``")}`";

        /// <summary>
        /// Writes the status line, tinted red when isError is set. The progress bar shows only
        /// while isBusy is true, so any later call without isBusy hides it again.
        /// </summary>
        private void SetStatus(string message, bool isError = false, bool isBusy = false)
        {
            TxtStatus.Text       = message;
            TxtStatus.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(233, 69,  96))
                : new SolidColorBrush(Color.FromRgb(160, 160, 176));

            ProgressBar.Visibility = isBusy
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Updates the connection indicator and enables the database list. On disconnect it also
        /// empties the list and the table panel and disables the actions, since they need a chosen
        /// database.
        /// </summary>
        private void SetConnected(bool connected)
        {
            StatusDot.Fill        = connected
                ? new SolidColorBrush(Color.FromRgb(0,   200, 150))
                : new SolidColorBrush(Color.FromRgb(85,  85,  85));
            StatusLabel.Text      = connected ? "Connected" : "Disconnected";
            CmbDatabases.IsEnabled = connected;

            if (!connected)
            {
                // If a database was selected, clearing the items raises SelectionChanged with no
                // selected item, and the selection handler ignores that.
                CmbDatabases.Items.Clear();
                ClearTables();
                BtnExport.IsEnabled    = false;
                BtnImport.IsEnabled    = false;
                ChkSelectAll.IsEnabled = false;
            }
        }

        /// <summary>
        /// Relies on the layout built when tables load: each panel child is a Border whose Child is
        /// a table's CheckBox. Any other child is ignored.
        /// </summary>
        private List<CheckBox> GetTableCheckBoxes()
        {
            var list = new List<CheckBox>();
            foreach (var child in TablesPanel.Children)
                if (child is Border b && b.Child is CheckBox cb)
                    list.Add(cb);
            return list;
        }

        /// <summary>
        /// Returns checked table names in panel order, which is the order SHOW TABLES returned
        /// them. Boxes with no text content are dropped.
        /// </summary>
        private List<string> GetSelectedTables()
        {
            return GetTableCheckBoxes()
                .Where(cb => cb.IsChecked == true)
                .Select(cb => cb.Content?.ToString() ?? string.Empty)
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();
        }

        /// <summary>
        /// Children are removed before ChkSelectAll is unchecked, so the Unchecked handler this
        /// raises finds no table boxes left to change.
        /// </summary>
        private void ClearTables()
        {
            TablesPanel.Children.Clear();
            EmptyState.Visibility         = System.Windows.Visibility.Visible;
            TablesScrollView.Visibility   = System.Windows.Visibility.Collapsed;
            ChkSelectAll.IsChecked        = false;
        }

        // CONNECT TO MYSQL SERVER
        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // SetConnected(false) runs first and clears databases and tables, so a failed attempt
            // leaves the window in the disconnected state.
            BtnConnect.IsEnabled = false;
            SetStatus("Connecting to MySQL server…", isBusy: true);
            SetConnected(false);

            try
            {
                var cs = BuildConnectionString();

                // The blocking open and query run on a worker thread. Only the returned list is
                // touched back on the UI thread after the await.
                var databases = await System.Threading.Tasks.Task.Run(() =>
                {
                    using var conn = new MySqlConnection(cs);
                    conn.Open();

                    using var cmd = new MySqlCommand("SHOW DATABASES;", conn);
                    using var reader = cmd.ExecuteReader();

                    var list = new List<string>();
                    while (reader.Read())
                        list.Add(reader.GetString(0));
                    return list;
                });

                // Store the base connection string (no database)
                _connectionString = cs;

                CmbDatabases.Items.Clear();
                var systemDbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { "information_schema","performance_schema","sys","mysql" };

                foreach (var db in databases)
                    CmbDatabases.Items.Add(db);   // show ALL databases

                // Do NOT auto-select — let user pick from the list themselves
                CmbDatabases.SelectedIndex = -1;

                // Runs after the list is filled and the string stored, so the database list is
                // enabled only once both are ready.
                SetConnected(true);
                SetStatus($"Connected — {databases.Count} database(s) found. Select a database to view tables.");
            }
            catch (Exception ex)
            {
                SetStatus($"Connection failed: {ex.Message}", isError: true);
            }
            finally
            {
                // The connect button comes back whether the attempt succeeded or threw.
                BtnConnect.IsEnabled = true;
            }
        }

        // DATABASE SELECTION CHANGED
        private async void CmbDatabases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when the selection is cleared, for example when the item list is emptied on
            // reconnect.
            if (CmbDatabases.SelectedItem is not string db) return;

            _selectedDatabase = db;
            // Old table boxes and actions are cleared before the query, so nothing from the
            // previous database can be exported or imported while the new list loads or after
            // loading fails.
            ClearTables();
            BtnExport.IsEnabled    = false;
            BtnImport.IsEnabled    = false;
            ChkSelectAll.IsEnabled = false;
            SetStatus($"Loading tables from '{db}'…", isBusy: true);

            try
            {
                // Same server settings as connect plus the database, so SHOW TABLES lists that
                // schema's tables.
                var cs = BuildConnectionString(db);

                var tables = await System.Threading.Tasks.Task.Run(() =>
                {
                    using var conn = new MySqlConnection(cs);
                    conn.Open();

                    using var cmd = new MySqlCommand(
                        "SHOW TABLES;",
                        conn);
                    using var reader = cmd.ExecuteReader();

                    var list = new List<string>();
                    while (reader.Read())
                        list.Add(reader.GetString(0));
                    return list;
                });

                // Keep the connection string for the selected database
                _connectionString = cs;

                // An empty database keeps the placeholder visible and leaves export, import and
                // select-all disabled.
                if (tables.Count == 0)
                {
                    EmptyState.Visibility       = System.Windows.Visibility.Visible;
                    TablesScrollView.Visibility = System.Windows.Visibility.Collapsed;
                    SetStatus($"Database '{db}' has no tables.");
                    return;
                }

                // Each table gets a CheckBox inside a Border, and GetTableCheckBoxes depends on
                // exactly this nesting to find them again. Both Checked and Unchecked feed
                // TableCheckBox_Changed so select-all stays in step with the boxes.
                foreach (var tableName in tables)
                {
                    var cb = new CheckBox
                    {
                        Content = tableName,
                        Style   = (Style)FindResource("ModernCheckBox"),
                        Margin  = new System.Windows.Thickness(4)
                    };
                    cb.Checked   += TableCheckBox_Changed;
                    cb.Unchecked += TableCheckBox_Changed;

                    var border = new Border
                    {
                        Background      = new SolidColorBrush(Color.FromRgb(237, 237, 237)),
                        BorderBrush     = new SolidColorBrush(Color.FromRgb(217, 217, 217)),
                        BorderThickness = new System.Windows.Thickness(1),
                        CornerRadius    = new System.Windows.CornerRadius(6),
                        Padding         = new System.Windows.Thickness(12, 8, 12, 8),
                        Margin          = new System.Windows.Thickness(4),
                        Child           = cb
                    };
                    TablesPanel.Children.Add(border);
                }

                // The list is shown and the actions enabled only after every box has been added.
                EmptyState.Visibility       = System.Windows.Visibility.Collapsed;
                TablesScrollView.Visibility = System.Windows.Visibility.Visible;
                ChkSelectAll.IsEnabled      = true;
                BtnExport.IsEnabled         = true;
                BtnImport.IsEnabled         = true;
                SetStatus($"'{db}' — {tables.Count} table(s) found. Select tables then Export or Import.");
            }
            catch (Exception ex)
            {
                SetStatus($"Failed to load tables: {ex.Message}", isError: true);
            }
        }

        // SELECT ALL CHECKBOX
        private void TableCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored while a select-all handler is setting boxes, so the master box is recomputed
            // once per user click rather than once per table.
            if (_isBulkSelecting) return;
            var all          = GetTableCheckBoxes();
            var checkedCount = all.Count(c => c.IsChecked == true);
            _isBulkSelecting = true;
            // All checked gives true, none gives false, and any mix gives null (indeterminate).
            // For example, 2 of 5 checked gives null. The flag is raised so the master box's own
            // Checked/Unchecked handlers don't push this value back onto every table box.
            ChkSelectAll.IsChecked = checkedCount == all.Count ? true
                                   : checkedCount == 0         ? false
                                   : null;
            _isBulkSelecting = false;
        }

        /// <summary>
        /// Checks every table box. The flag makes each box's changed handler return instead of
        /// resetting this master box partway through the loop.
        /// </summary>
        private void ChkSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (_isBulkSelecting) return;
            _isBulkSelecting = true;
            foreach (var cb in GetTableCheckBoxes()) cb.IsChecked = true;
            _isBulkSelecting = false;
        }

        /// <summary>
        /// Unchecks every table box under the same guard as the checked handler.
        /// </summary>
        private void ChkSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isBulkSelecting) return;
            _isBulkSelecting = true;
            foreach (var cb in GetTableCheckBoxes()) cb.IsChecked = false;
            _isBulkSelecting = false;
        }

        // EXPORT SELECTED TABLES TO EXCEL
        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Table names are read on the UI thread before the worker starts, because WPF controls
            // can only be read from the thread that owns them.
            var selectedTables = GetSelectedTables();

            if (selectedTables.Count == 0)
            {
                SetStatus("Please select at least one table to export.", isError: true);
                return;
            }

            // The suggested file name joins the database name, "_export_" and the local time
            // formatted yyyyMMdd_HHmmss.
            var dlg = new SaveFileDialog
            {
                Title      = "Save Excel File",
                Filter     = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName   = $"{_selectedDatabase}_export_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            if (dlg.ShowDialog() != true) return;

            // Both actions stay disabled while the worker runs. The finally block re-enables them
            // whatever the outcome.
            BtnExport.IsEnabled = false;
            BtnImport.IsEnabled = false;
            SetStatus($"Exporting {selectedTables.Count} table(s)…", isBusy: true);

            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // One workbook collects a sheet per selected table and is written once at the
                    // end, so nothing is saved if any table throws first.
                    using var workbook = new XLWorkbook();

                    foreach (var tableName in selectedTables)
                    {
                        // Each table opens and disposes its own connection within its loop pass.
                        using var conn = new MySqlConnection(_connectionString);
                        conn.Open();

                        using var cmd        = new MySqlCommand($"SELECT * FROM {QuoteIdentifier(tableName)};", conn);
                        using var adapter    = new MySqlDataAdapter(cmd);
                        var dataTable        = new System.Data.DataTable(tableName);
                        // The whole table is loaded into memory before any cell is written.
                        adapter.Fill(dataTable);

                        // Excel limits sheet names to 31 characters, so longer table names are cut
                        // to their first 31.
                        var sheetName = tableName.Length > 31 ? tableName[..31] : tableName;
                        var sheet = workbook.Worksheets.Add(sheetName);

                        // Headers
                        for (int c = 0; c < dataTable.Columns.Count; c++)
                        {
                            // Headers go in row 1 and columns are 1-based, so DataTable column 0
                            // lands in column A.
                            var cell             = sheet.Cell(1, c + 1);
                            cell.Value           = dataTable.Columns[c].ColumnName;
                            cell.Style.Font.Bold = true;
                            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
                            cell.Style.Font.FontColor       = XLColor.FromHtml("#000000");
                        }

                        // Data with typed cells
                        for (int r = 0; r < dataTable.Rows.Count; r++)
                        {
                            for (int c = 0; c < dataTable.Columns.Count; c++)
                            {
                                var value = dataTable.Rows[r][c];
                                // Data row r goes to Excel row r + 2, just below the header.
                                var cell  = sheet.Cell(r + 2, c + 1);

                                // NULL becomes an empty cell, and DateTime and bool keep their
                                // types. Other non-string values become numbers only if they
                                // survive a round trip through double. A BIGINT of
                                // 9007199254740993 becomes 9007199254740992 as a double, fails the
                                // equality test and is written as text, so no digit is lost.
                                // Doubles take the number branch whenever their text parses as
                                // decimal. Strings and anything that fails to parse are written as
                                // text.
                                if (value == DBNull.Value)
                                    cell.Value = Blank.Value;
                                else if (value is DateTime dt)
                                    cell.Value = dt;
                                else if (value is bool b)
                                    cell.Value = b;
                                else if (value is not string && decimal.TryParse(value.ToString(), out var dec)
                                         && (value is double || (decimal)(double)dec == dec)) // Excel numbers are doubles
                                    cell.Value = dec;
                                else
                                    cell.Value = value.ToString();

                                // Alternating row shading
                                if (r % 2 == 1)
                                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDEDED");
                            }
                        }

                        // Fits column widths to their contents and freezes the header row so it
                        // stays visible while scrolling.
                        sheet.Columns().AdjustToContents();
                        sheet.SheetView.FreezeRows(1);
                    }

                    // Saved on the worker thread after every sheet is built, using the path chosen
                    // in the dialog.
                    workbook.SaveAs(dlg.FileName);
                });

                // The status line shows only the file name, while the message box shows the full
                // path.
                SetStatus($"✓ Exported {selectedTables.Count} table(s) to: {System.IO.Path.GetFileName(dlg.FileName)}");

                System.Windows.MessageBox.Show(
                    $"Export completed!\n\nFile saved to:\n{dlg.FileName}",
                    "Export Successful",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure, whether from a query, a sheet name or the save, is shown both in
                // the status line and in a dialog.
                SetStatus($"Export failed: {ex.Message}", isError: true);
                System.Windows.MessageBox.Show($"Export failed:\n{ex.Message}",
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                BtnExport.IsEnabled = true;
                BtnImport.IsEnabled = true;
            }
        }

        // IMPORT EXCEL INTO SELECTED TABLE(S)
        private async void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // As in export, names are read on the UI thread before the worker runs.
            var selectedTables = GetSelectedTables();

            if (selectedTables.Count == 0)
            {
                SetStatus("Please select the table(s) you want to import data into.", isError: true);
                return;
            }

            var fileDlg = new OpenFileDialog
            {
                Title  = "Select Excel File to Import",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx"
            };

            if (fileDlg.ShowDialog() != true) return;

            // The options dialog is owned by this window. Cancelling either dialog returns before
            // any database change.
            var dialog = new ImportOptionsWindow { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // The null-forgiving operator treats SelectedMode as set whenever the dialog returns
            // true.
            var mode = dialog.SelectedMode!.Value;

            // Replace asks for a second confirmation listing every table. Any answer but Yes
            // cancels.
            if (mode == ImportMode.Replace)
            {
                var confirm = System.Windows.MessageBox.Show(
                    "You chose REPLACE ALL.\n\n" +
                    "This will permanently DELETE every row in the following table(s) " +
                    "before importing, then reset their auto-increment counter:\n\n" +
                    $"• {string.Join("\n• ", selectedTables)}\n\n" +
                    "This action CANNOT be undone. Continue?",
                    "Confirm Replace — Destructive Operation",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (confirm != System.Windows.MessageBoxResult.Yes) return;
            }

            BtnExport.IsEnabled = false;
            BtnImport.IsEnabled = false;
            // The label only feeds the busy status text, and any unlisted mode shows "Importing".
            var modeLabel = mode switch
            {
                ImportMode.Replace   => "Replacing",
                ImportMode.Upsert    => "Merging (upsert)",
                ImportMode.InsertNew => "Inserting new records",
                _                    => "Importing"
            };
            SetStatus($"{modeLabel}…", isBusy: true);

            // The totals sum over all tables and are written from the worker thread, then read
            // only after the await returns. Replace and InsertNew never touch totalUpdated.
            int totalUpdated  = 0;
            int totalInserted = 0;
            int totalSkipped  = 0;
            var errors        = new List<string>();

            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // The workbook is opened once and shared by every selected table.
                    using var workbook = new XLWorkbook(fileDlg.FileName);

                    foreach (var tableName in selectedTables)
                    {
                        // Find matching sheet
                        if (!workbook.TryGetWorksheet(tableName, out var sheet))
                        {
                            // Only a single selected table falls back to the first sheet. With
                            // several, each table that has no sheet of its own name is skipped
                            // with a warning.
                            if (selectedTables.Count == 1)
                                sheet = workbook.Worksheets.First();
                            else
                            { errors.Add($"No sheet named '{tableName}' found — skipped."); continue; }
                        }

                        var range = sheet.RangeUsed();
                        // A sheet with no used cells is skipped without a warning.
                        if (range is null) continue;

                        // RowsUsed skips empty rows, so item 0 is the first non-empty row and is
                        // taken as the header. Fewer than two rows means no data, and the table is
                        // skipped silently.
                        var allRows = range.RowsUsed().ToList();
                        if (allRows.Count < 2) continue;

                        var headerRow = allRows[0];
                        int colCount  = range.LastColumn().ColumnNumber();
                        var excelCols = new List<string>();
                        // Headers are trimmed, and blank ones are kept as empty strings so that
                        // list index i still matches cell column i + 1.
                        for (int c = 1; c <= colCount; c++)
                        {
                            var header = headerRow.Cell(c).GetString().Trim();
                            excelCols.Add(header);
                        }
                        // A header row with no text at all skips the table.
                        if (excelCols.All(string.IsNullOrEmpty)) continue;

                        // One connection per table serves the schema query, the transaction and
                        // the AUTO_INCREMENT reset.
                        using var conn = new MySqlConnection(_connectionString);
                        conn.Open();

                        // Filter against actual DB columns
                        var validColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Column names are read with both schema and table passed as parameters.
                        using (var schemaCmd = new MySqlCommand(
                            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                            "WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@tbl;", conn))
                        {
                            schemaCmd.Parameters.AddWithValue("@db",  _selectedDatabase);
                            schemaCmd.Parameters.AddWithValue("@tbl", tableName);
                            using var r = schemaCmd.ExecuteReader();
                            while (r.Read()) validColumns.Add(r.GetString(0));
                        }

                        // Matching ignores case, but validExcelCols keeps the Excel spelling, so
                        // IndexOf below finds the header again. For example, headers id, Name,
                        // notes against columns id, name keep id and Name and drop notes.
                        var validExcelCols = excelCols.Where(c => validColumns.Contains(c)).ToList();
                        if (validExcelCols.Count == 0)
                        {
                            errors.Add($"'{tableName}': No matching columns found — skipped.");
                            continue;
                        }

                        // A header Name yields `Name` in the column list and @col_Name as its
                        // parameter.
                        var colList      = string.Join(", ", validExcelCols.Select(c => QuoteIdentifier(c)));
                        var paramList    = string.Join(", ", validExcelCols.Select(c => $"@col_{c}"));

                        // Build SQL depending on mode
                        var insertSql = mode switch
                        {
                            // Replace — plain INSERT (table already cleared)
                            ImportMode.Replace   => $"INSERT INTO {QuoteIdentifier(tableName)} ({colList}) VALUES ({paramList});",
                            // Upsert — INSERT ON DUPLICATE KEY UPDATE
                            ImportMode.Upsert    =>
                                $"INSERT INTO {QuoteIdentifier(tableName)} ({colList}) VALUES ({paramList}) " +
                                "ON DUPLICATE KEY UPDATE " +
                                $"{string.Join(", ", validExcelCols.Select(c => $"{QuoteIdentifier(c)}=VALUES({QuoteIdentifier(c)})"))};",
                            // InsertNew — INSERT IGNORE skips rows that would cause duplicate key
                            ImportMode.InsertNew => $"INSERT IGNORE INTO {QuoteIdentifier(tableName)} ({colList}) VALUES ({paramList});",
                            _ => throw new InvalidOperationException("Unknown import mode.")
                        };

                        // For Replace: disable FK checks so DELETE works even with
                        // child tables still holding references.
                        using var txn = conn.BeginTransaction();
                        // The delete and every insert for this table share one transaction, so a
                        // failing row undoes this whole table while tables finished earlier stay
                        // committed.
                        try
                        {
                            // FOREIGN_KEY_CHECKS is a session setting. It is turned off only
                            // around the DELETE and on again before rows go in, so inserted rows
                            // are still checked.
                            if (mode == ImportMode.Replace)
                            {
                                new MySqlCommand("SET FOREIGN_KEY_CHECKS=0;", conn, txn).ExecuteNonQuery();
                                new MySqlCommand($"DELETE FROM {QuoteIdentifier(tableName)};", conn, txn).ExecuteNonQuery();
                                new MySqlCommand("SET FOREIGN_KEY_CHECKS=1;", conn, txn).ExecuteNonQuery();
                            }

                            // Starts at 1 to skip the header row. Each row gets a new command
                            // carrying that row's parameters.
                            for (int r = 1; r < allRows.Count; r++)
                            {
                                using var cmd = new MySqlCommand(insertSql, conn, txn);
                                for (int c = 0; c < validExcelCols.Count; c++)
                                {
                                    // IndexOf returns a 0-based list position, and adding 1 gives
                                    // the 1-based cell number in the row.
                                    int excelColIdx  = excelCols.IndexOf(validExcelCols[c]) + 1;
                                    var cell         = allRows[r].Cell(excelColIdx);
                                    // Blank cells send NULL, numbers go as double, dates as
                                    // DateTime and booleans as bool, and text and any other type
                                    // go as strings.
                                    object sqlValue  = cell.Value.Type switch
                                    {
                                        XLDataType.Blank    => DBNull.Value,
                                        XLDataType.Text     => cell.Value.ToString(),
                                        XLDataType.Number   => cell.Value.GetNumber(),
                                        XLDataType.DateTime => cell.Value.GetDateTime(),
                                        XLDataType.Boolean  => cell.Value.GetBoolean(),
                                        _                   => cell.Value.ToString()
                                    };
                                    cmd.Parameters.AddWithValue($"@col_{validExcelCols[c]}", sqlValue);
                                }

                                // Because the connection sets UseAffectedRows, this counts rows
                                // actually changed, which the branches below read.
                                int affected = cmd.ExecuteNonQuery();

                                // MySQL ON DUPLICATE KEY UPDATE: 1=inserted, 2=updated, 0=unchanged
                                if (mode == ImportMode.Upsert)
                                {
                                    if (affected == 2) totalUpdated++;
                                    else if (affected == 1) totalInserted++;
                                    else totalSkipped++;
                                }
                                else
                                {
                                    // INSERT IGNORE: 0 affected = row skipped (duplicate)
                                    if (affected > 0) totalInserted++;
                                    else totalSkipped++;
                                }
                            }
                            // Each table commits on its own once all its rows are in.
                            txn.Commit();
                        }
                        catch (MySqlException ex) when (mode == ImportMode.Replace && ex.Number == 1701)
                        {
                            // Error 1701: cannot truncate FK-parent even with checks off (MySQL version quirk).
                            // Fallback: DELETE rows then reset AUTO_INCREMENT = 1.
                            txn.Rollback();

                            // The failed transaction is rolled back, then the delete and all
                            // inserts are redone in a fresh one. Here a row counts as inserted
                            // whenever it affects a row, and nothing counts as skipped. An error
                            // inside this block leaves the method's try without reaching the catch
                            // below, and txn2's using disposes it uncommitted.
                            using (var txn2 = conn.BeginTransaction())
                            {
                                new MySqlCommand("SET FOREIGN_KEY_CHECKS=0;", conn, txn2).ExecuteNonQuery();
                                new MySqlCommand($"DELETE FROM {QuoteIdentifier(tableName)};", conn, txn2).ExecuteNonQuery();
                                new MySqlCommand("SET FOREIGN_KEY_CHECKS=1;", conn, txn2).ExecuteNonQuery();

                                for (int r = 1; r < allRows.Count; r++)
                                {
                                    using var cmd = new MySqlCommand(insertSql, conn, txn2);
                                    for (int c = 0; c < validExcelCols.Count; c++)
                                    {
                                        int excelColIdx = excelCols.IndexOf(validExcelCols[c]) + 1;
                                        var cell        = allRows[r].Cell(excelColIdx);
                                        object sqlValue = cell.Value.Type switch
                                        {
                                            XLDataType.Blank    => DBNull.Value,
                                            XLDataType.Text     => cell.Value.ToString(),
                                            XLDataType.Number   => cell.Value.GetNumber(),
                                            XLDataType.DateTime => cell.Value.GetDateTime(),
                                            XLDataType.Boolean  => cell.Value.GetBoolean(),
                                            _                   => cell.Value.ToString()
                                        };
                                        cmd.Parameters.AddWithValue($"@col_{validExcelCols[c]}", sqlValue);
                                    }
                                    if (cmd.ExecuteNonQuery() > 0) totalInserted++;
                                }
                                txn2.Commit();
                            }
                        }
                        catch
                        {
                            // Rolls this table back and rethrows, which ends the import. The outer
                            // catch reports it, and later tables are not processed.
                            txn.Rollback();
                            throw;
                        }

                        // ALTER TABLE commits at once, so reset AUTO_INCREMENT only after the rows are in
                        if (mode == ImportMode.Replace)
                            new MySqlCommand($"ALTER TABLE {QuoteIdentifier(tableName)} AUTO_INCREMENT=1;", conn).ExecuteNonQuery();
                    }
                });

                // Builds a summary from the totals across all tables, worded for the chosen mode.
                var resultMsg = mode switch
                {
                    ImportMode.Replace   => $"✓ Replace complete — {totalInserted} row(s) imported.",
                    ImportMode.Upsert    => $"✓ Merge complete — {totalInserted} inserted, {totalUpdated} updated, {totalSkipped} unchanged.",
                    ImportMode.InsertNew => $"✓ Insert complete — {totalInserted} new row(s) added, {totalSkipped} skipped (already existed).",
                    _                    => "✓ Import complete."
                };
                // The status line gives only the warning count. The dialog below lists each
                // warning.
                if (errors.Count > 0) resultMsg += $" {errors.Count} warning(s).";
                SetStatus(resultMsg);

                var msg = mode switch
                {
                    ImportMode.Replace   => $"Replace finished!\n\n• {totalInserted} row(s) imported.",
                    ImportMode.Upsert    => $"Merge finished!\n\n• {totalInserted} row(s) inserted\n• {totalUpdated} row(s) updated\n• {totalSkipped} row(s) unchanged",
                    ImportMode.InsertNew => $"Insert finished!\n\n• {totalInserted} new row(s) added\n• {totalSkipped} row(s) skipped (duplicate)",
                    _                    => "Import complete."
                };
                // Warnings include sheets missing for a table and tables with no matching columns.
                // Any warning also switches the dialog icon to a warning.
                if (errors.Count > 0)
                    msg += "\n\nWarnings:\n" + string.Join("\n", errors);

                System.Windows.MessageBox.Show(msg, "Import Complete",
                    System.Windows.MessageBoxButton.OK,
                    errors.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Reports the first exception that escaped the worker, in the status line and in a
                // dialog.
                SetStatus($"Import failed: {ex.Message}", isError: true);
                System.Windows.MessageBox.Show($"Import failed:\n{ex.Message}",
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // The actions are re-enabled after success or failure alike.
                BtnExport.IsEnabled = true;
                BtnImport.IsEnabled = true;
            }
        }
    }
}
