/*
 * Stores and reads the whole scrapbook model in one SQLite file: libraries, notebooks, nested
 * sections, items, tags, PDF annotations, page cards, form templates with their filled-in values,
 * saved searches and sets, and key/value settings. Each public method opens its own connection
 * through Open, runs parameterised SQL, maps the rows to domain objects and disposes the
 * connection before it returns. Changes that take several statements run inside one transaction on
 * that connection. EnsureCreated has to run first, because several columns the item queries read
 * only exist after its migrations. Text search uses an FTS5 index over item title, notes, content
 * and aux_text, and triggers keep it in step: changes to annotations, cards or form values rewrite
 * item.aux_text, and every insert, update or delete of an item row rewrites that item's index
 * entry.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Scrapbook.Domain;

namespace Scrapbook.Data;

/// <summary>
/// Holds no state except the connection string, so nothing is cached between calls and every read
/// sees the database as it is at that moment.
/// </summary>
public sealed class SqliteScrapbookRepository : IScrapbookRepository
{
    /// <summary>
    /// Built once in the constructor and used by every connection the class opens, so the
    /// foreign-key setting applies to every statement.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Column order here is a contract: ReadItems reads these columns by ordinal 0 to 15. A column
    /// added here must be added at the same index in ReadItems and in the aliased copies in Search,
    /// GetItemsByTag, GetSetItems and FindRelatedItems. page_color and form_template_id only exist
    /// after EnsureCreated's migrations have run.
    /// </summary>
    private const string ItemSelect =
        "SELECT id, section_id, type, title, source_url, author, site, captured_utc, status, notes, content_text, file_path, original_path, notes_height, page_color, form_template_id FROM item";

    /// <summary>
    /// Only builds the connection string and does not touch the file. ReadWriteCreate makes the
    /// file on first open if it is absent. ForeignKeys turns on foreign-key enforcement for every
    /// connection, and every ON DELETE CASCADE in the schema depends on it; without it, deleting a
    /// parent would leave child rows behind.
    /// </summary>
    public SqliteScrapbookRepository(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
        }.ToString();
    }

    /// <summary>
    /// Returns a connection that is already open and now belongs to the caller, who disposes it
    /// with a using declaration when the method ends.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    // ---------------------------------------------------------------- schema --

    private const string SchemaSql = @"PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS library (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    root_path   TEXT NOT NULL,
    created_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS notebook (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    library_id INTEGER NOT NULL REFERENCES library(id) ON DELETE CASCADE,
    name       TEXT NOT NULL,
    color      TEXT,
    position   INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS section (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    notebook_id       INTEGER NOT NULL REFERENCES notebook(id) ON DELETE CASCADE,
    parent_section_id INTEGER REFERENCES section(id) ON DELETE CASCADE,
    name              TEXT NOT NULL,
    color             TEXT,
    position          INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS item (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    section_id   INTEGER NOT NULL REFERENCES section(id) ON DELETE CASCADE,
    type         INTEGER NOT NULL DEFAULT 0,
    title        TEXT NOT NULL,
    source_url   TEXT,
    author       TEXT,
    site         TEXT,
    captured_utc TEXT NOT NULL,
    status       INTEGER NOT NULL DEFAULT 0,
    notes        TEXT,
    content_text TEXT,
    file_path    TEXT,
    original_path TEXT,
    notes_height REAL
);

CREATE TABLE IF NOT EXISTS tag (
    id   INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS item_tag (
    item_id INTEGER NOT NULL REFERENCES item(id) ON DELETE CASCADE,
    tag_id  INTEGER NOT NULL REFERENCES tag(id) ON DELETE CASCADE,
    PRIMARY KEY (item_id, tag_id)
);

-- Highlights and post-it notes on PDF items. Stored resolution-independently:
-- highlights as a word-index range, notes as a normalised page position.
CREATE TABLE IF NOT EXISTS pdf_annotation (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    item_id      INTEGER NOT NULL REFERENCES item(id) ON DELETE CASCADE,
    page_index   INTEGER NOT NULL,
    kind         INTEGER NOT NULL,
    color        TEXT NOT NULL,
    created_utc  TEXT NOT NULL,
    start_word   INTEGER,
    end_word     INTEGER,
    norm_x       REAL,
    norm_y       REAL,
    text         TEXT
);

-- Cards placed on a Scrapbook Page item. Position/size are absolute canvas
-- coordinates (the page is a free, scrollable surface).
CREATE TABLE IF NOT EXISTS scrapbook_card (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    item_id     INTEGER NOT NULL REFERENCES item(id) ON DELETE CASCADE,
    kind        INTEGER NOT NULL,
    x           REAL NOT NULL,
    y           REAL NOT NULL,
    width       REAL NOT NULL,
    height      REAL NOT NULL,
    z_order     INTEGER NOT NULL DEFAULT 0,
    color       TEXT,
    title       TEXT,
    text        TEXT,
    url         TEXT,
    file_path   TEXT,
    created_utc TEXT NOT NULL
);

-- An app-wide, reusable form layout. Many Form items are filled from one template.
CREATE TABLE IF NOT EXISTS form_template (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    description TEXT,
    page_color  TEXT,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);

-- A single element on a template canvas: static decoration or a data-entry field.
-- Top-level elements use absolute coordinates; children (parent_element_id set) are
-- the fields of one repeatable row, stacked by z_order.
CREATE TABLE IF NOT EXISTS form_template_element (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    template_id       INTEGER NOT NULL REFERENCES form_template(id) ON DELETE CASCADE,
    parent_element_id INTEGER REFERENCES form_template_element(id) ON DELETE CASCADE,
    kind              INTEGER NOT NULL,
    field_key         TEXT NOT NULL,
    x                 REAL NOT NULL,
    y                 REAL NOT NULL,
    width             REAL NOT NULL,
    height            REAL NOT NULL,
    z_order           INTEGER NOT NULL DEFAULT 0,
    color             TEXT,
    title             TEXT,
    text              TEXT,
    url               TEXT,
    file_path         TEXT,
    config            TEXT,
    created_utc       TEXT NOT NULL
);

-- A captured value on a filled-in Form instance, keyed by (item, element, row).
CREATE TABLE IF NOT EXISTS form_value (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    item_id    INTEGER NOT NULL REFERENCES item(id) ON DELETE CASCADE,
    element_id INTEGER NOT NULL REFERENCES form_template_element(id) ON DELETE CASCADE,
    row_index  INTEGER NOT NULL DEFAULT 0,
    text       TEXT,
    bool       INTEGER,
    file_path  TEXT,
    UNIQUE (item_id, element_id, row_index)
);

-- Database-level key/value settings (e.g. per-item-type print CSS). One row per key.
CREATE TABLE IF NOT EXISTS db_setting (
    key   TEXT PRIMARY KEY,
    value TEXT
);

-- A named, reusable search. Re-run live every time it's opened (a ""smart folder"").
CREATE TABLE IF NOT EXISTS saved_search (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    query       TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    position    INTEGER NOT NULL DEFAULT 0
);

-- A static result snapshot: a frozen, hand-curatable list of items.
CREATE TABLE IF NOT EXISTS saved_set (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    name         TEXT NOT NULL,
    source_query TEXT,
    created_utc  TEXT NOT NULL,
    position     INTEGER NOT NULL DEFAULT 0
);

-- Membership of a saved set. ON DELETE CASCADE on item_id gives the ""silent drop"":
-- deleting an item from the collection removes it from every set automatically.
CREATE TABLE IF NOT EXISTS saved_set_item (
    set_id   INTEGER NOT NULL REFERENCES saved_set(id) ON DELETE CASCADE,
    item_id  INTEGER NOT NULL REFERENCES item(id) ON DELETE CASCADE,
    position INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (set_id, item_id)
);
CREATE INDEX IF NOT EXISTS ix_saved_set_item_set ON saved_set_item(set_id);

CREATE INDEX IF NOT EXISTS ix_notebook_library ON notebook(library_id);
CREATE INDEX IF NOT EXISTS ix_section_notebook ON section(notebook_id);
CREATE INDEX IF NOT EXISTS ix_item_section     ON item(section_id);
CREATE INDEX IF NOT EXISTS ix_annotation_item  ON pdf_annotation(item_id);
CREATE INDEX IF NOT EXISTS ix_card_item        ON scrapbook_card(item_id);
CREATE INDEX IF NOT EXISTS ix_tpl_element_template ON form_template_element(template_id);
CREATE INDEX IF NOT EXISTS ix_tpl_element_parent   ON form_template_element(parent_element_id);
CREATE INDEX IF NOT EXISTS ix_form_value_item      ON form_value(item_id);

-- The full-text index (item_fts) and all of its triggers are created by
-- EnsureSearchSchema, after the aux_text column migration has run — its
-- shape depends on a column that older databases gain only by migration.";

    /// <summary>
    /// Order matters. Base tables come first, then the columns older databases lack, then the indexes
    /// on section.parent_section_id and tag.parent_tag_id (which need those columns to exist), and last the search schema, whose
    /// shape depends on item.aux_text.
    /// </summary>
    public void EnsureCreated()
    {
        // Every schema step below shares this one connection, so each step sees the tables and
        // columns the earlier steps created.
        using var conn = Open();
        using (var cmd = conn.CreateCommand())
        {
            // The whole schema script runs as one batch. Because each statement uses IF NOT
            // EXISTS, running it again on an existing database changes nothing. The WAL journal
            // mode it sets is stored in the database file and stays in force for later
            // connections.
            cmd.CommandText = SchemaSql;
            cmd.ExecuteNonQuery();
        }
        // Forward migration: add columns introduced after v0.1 if missing.
        EnsureColumn(conn, "item", "original_path", "TEXT");
        EnsureColumn(conn, "item", "notes_height", "REAL");
        EnsureColumn(conn, "item", "page_color", "TEXT");
        // Added as a plain INTEGER with no REFERENCES clause, so deleting a template does not
        // clear or cascade to the items that point at it; CountFormsUsingTemplate counts those
        // items.
        EnsureColumn(conn, "item", "form_template_id", "INTEGER");
        EnsureColumn(conn, "scrapbook_card", "title", "TEXT");
        EnsureColumn(conn, "notebook", "color", "TEXT");
        // On a database created fresh, this column comes from the CREATE TABLE with its cascading
        // foreign key. On a database that only gains it through this ALTER, it is a plain INTEGER
        // with no reference to section.
        EnsureColumn(conn, "section", "parent_section_id", "INTEGER");
        EnsureColumn(conn, "section", "color", "TEXT");
        EnsureColumn(conn, "tag", "color", "TEXT");
        // The tag table in the schema script has no parent_tag_id, so this column always comes
        // from this ALTER and never carries a foreign key. That is why DeleteTag and MergeInto
        // detach child tags themselves.
        EnsureColumn(conn, "tag", "parent_tag_id", "INTEGER");
        // SQLite only allows adding a NOT NULL column when it has a default. Existing tags get
        // position 0 and sort among themselves by name until they are reordered.
        EnsureColumn(conn, "tag", "position", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(conn, "item", "aux_text", "TEXT");
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS ix_section_parent ON section(parent_section_id);" +
                              "CREATE INDEX IF NOT EXISTS ix_tag_parent ON tag(parent_tag_id);";
            cmd.ExecuteNonQuery();
        }
        EnsureSearchSchema(conn);
    }

    // ----------------------------------------------------------- backup --

    /// <summary>
    /// Writes a consistent online copy of the database to <paramref name="destinationDbPath"/> using
    /// the SQLite Online Backup API (which is WAL-safe, unlike a raw file copy).
    /// </summary>
    public void Backup(string destinationDbPath)
    {
        // For a bare file name GetDirectoryName yields an empty string, so no folder is created
        // and the file goes into the current directory. Otherwise CreateDirectory builds the whole
        // chain and does nothing if it already exists.
        var dir = Path.GetDirectoryName(destinationDbPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var conn = Open();
        // Pooling is off for the destination, so disposing it really closes the backup file and
        // does not keep the handle in the connection pool. The file can then be moved or copied
        // straight away.
        var destCs = new SqliteConnectionStringBuilder { DataSource = destinationDbPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
        using var dest = new SqliteConnection(destCs);
        dest.Open();
        // Copies every page of the source into the destination, replacing whatever the destination
        // file held before.
        conn.BackupDatabase(dest);
    }

    private static void EnsureColumn(SqliteConnection conn, string table, string column, string type)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText =
                $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = $col;";
            check.Parameters.AddWithValue("$col", column);
            // COUNT(*) comes back from ExecuteScalar as a 64-bit integer, so Convert is needed
            // before the comparison.
            if (Convert.ToInt32(check.ExecuteScalar()) > 0) return;
        }
        using var alter = conn.CreateCommand();
        // Existing rows take the column's default, or NULL if it has none. For example, "INTEGER
        // NOT NULL DEFAULT 0" gives every existing row a 0.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
        alter.ExecuteNonQuery();
    }

    // ------------------------------------------------------------ query ---

    public IReadOnlyList<Library> GetLibraries()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Libraries come back sorted by name. created_utc is parsed back from the round-trip text
        // that ToUtc wrote.
        cmd.CommandText = "SELECT id, name, root_path, created_utc FROM library ORDER BY name;";
        using var r = cmd.ExecuteReader();
        var list = new List<Library>();
        while (r.Read())
            list.Add(new Library { Id = r.GetInt32(0), Name = r.GetString(1), RootPath = r.GetString(2), CreatedUtc = ParseUtc(r.GetString(3)) });
        return list;
    }

    public IReadOnlyList<Notebook> GetNotebooks(int libraryId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Sorted by position first and by name as a tie-break. For example, two notebooks both
        // left at position 0 appear alphabetically until ReorderNotebooks gives them distinct
        // positions.
        cmd.CommandText = "SELECT id, library_id, name, color, position FROM notebook WHERE library_id = $lib ORDER BY position, name;";
        cmd.Parameters.AddWithValue("$lib", libraryId);
        using var r = cmd.ExecuteReader();
        var list = new List<Notebook>();
        while (r.Read())
            list.Add(new Notebook { Id = r.GetInt32(0), LibraryId = r.GetInt32(1), Name = r.GetString(2), Color = r.IsDBNull(3) ? null : r.GetString(3), Position = r.GetInt32(4) });
        return list;
    }

    public IReadOnlyList<Section> GetSections(int notebookId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Returns every section of the notebook in one flat list, nested ones included. The tree
        // shape is carried only by ParentSectionId, which is null for a top-level section.
        cmd.CommandText = "SELECT id, notebook_id, parent_section_id, name, color, position FROM section WHERE notebook_id = $nb ORDER BY position, name;";
        cmd.Parameters.AddWithValue("$nb", notebookId);
        using var r = cmd.ExecuteReader();
        var list = new List<Section>();
        while (r.Read())
            list.Add(new Section { Id = r.GetInt32(0), NotebookId = r.GetInt32(1), ParentSectionId = r.IsDBNull(2) ? null : r.GetInt32(2), Name = r.GetString(3), Color = r.IsDBNull(4) ? null : r.GetString(4), Position = r.GetInt32(5) });
        return list;
    }

    public IReadOnlyList<Item> GetItems(int sectionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Newest first. captured_utc is stored as text, and the text sorts in time order because
        // ToUtc always writes the same fixed round-trip layout in UTC.
        cmd.CommandText = ItemSelect + " WHERE section_id = $sec ORDER BY captured_utc DESC;";
        cmd.Parameters.AddWithValue("$sec", sectionId);
        return ReadItems(cmd);
    }

    public IReadOnlyList<Item> GetAllItems()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Reads the whole item table in one pass with no paging, newest first.
        cmd.CommandText = ItemSelect + " ORDER BY captured_utc DESC;";
        return ReadItems(cmd);
    }

    public IReadOnlyList<Item> FindItemsBySourceUrl(string url)
    {
        // A null, empty or all-whitespace URL returns an empty array without opening a connection.
        var normalized = url?.Trim();
        if (string.IsNullOrEmpty(normalized)) return Array.Empty<Item>();
        // Tolerate a trailing-slash variant.
        var alt = normalized.EndsWith("/") ? normalized.TrimEnd('/') : normalized + "/";
        // Worked example of the variant: "abc/" is also looked up as "abc", and "abc" also as
        // "abc/". Because TrimEnd removes every trailing slash, "abc//" is looked up as "abc".
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // COLLATE NOCASE makes both comparisons ignore ASCII letter case. Items with no source URL
        // are excluded up front.
        cmd.CommandText = ItemSelect +
            " WHERE source_url IS NOT NULL" +
            " AND (source_url = $u COLLATE NOCASE OR source_url = $alt COLLATE NOCASE)" +
            " ORDER BY captured_utc DESC;";
        cmd.Parameters.AddWithValue("$u", normalized);
        cmd.Parameters.AddWithValue("$alt", alt);
        return ReadItems(cmd);
    }

    /// <summary>
    /// Parses <paramref name="query"/> and runs it, through the FTS5 index when there are positive
    /// free-text terms. Negated terms go into the MATCH expression where possible (see
    /// <see cref="BuildFtsMatch"/>); otherwise they become NOT LIKE filters.
    /// </summary>
    public IReadOnlyList<Item> Search(string query)
    {
        // An empty parse returns no results rather than every item.
        var parsed = SearchQuery.Parse(query);
        if (parsed.IsEmpty) return Array.Empty<Item>();

        using var conn = Open();
        using var cmd = conn.CreateCommand();

        // One call decides two things: a non-null match means the FTS index is used, and
        // handledNegatives says whether the negative terms are already inside that MATCH
        // expression, so they are not filtered a second time below.
        var match = BuildFtsMatch(parsed, out bool handledNegatives);
        bool useFts = match != null;

        var clauses = new List<string>();
        // Same columns and order as ItemSelect, so ReadItems can map them. The i. prefix is needed
        // because with the FTS join, names such as title exist in both item_fts and item, and
        // unqualified names would be ambiguous.
        const string aliasedSelect =
            "i.id, i.section_id, i.type, i.title, i.source_url, i.author, i.site, i.captured_utc, " +
            "i.status, i.notes, i.content_text, i.file_path, i.original_path, i.notes_height, i.page_color, i.form_template_id";

        var sb = new StringBuilder();
        sb.Append("SELECT ").Append(aliasedSelect).Append(' ');
        // The FTS rowid is the item id, because the index is declared with content_rowid = 'id',
        // so the join brings back each matching item row.
        sb.Append(useFts
            ? "FROM item_fts f JOIN item i ON i.id = f.rowid "
            : "FROM item i ");

        if (useFts)
        {
            // MATCH against the table name searches all indexed columns unless a term carries its
            // own column filter.
            clauses.Add("item_fts MATCH $q");
            cmd.Parameters.AddWithValue("$q", match);
        }

        // Only reached when FTS is not used, that is when there are no positive terms. For
        // example, a negative "draft" becomes NOT LIKE "%draft%". This scans title, notes and
        // content_text but not aux_text. The coalesce calls stop one NULL column from making the
        // whole concatenation NULL, which would make NOT LIKE NULL and drop the row.
        if (!handledNegatives)
        {
            int nx = 0;
            foreach (var neg in parsed.NegativeTerms)
            {
                var k = "$nx" + nx++;
                clauses.Add($"(coalesce(i.title,'')||' '||coalesce(i.notes,'')||' '||coalesce(i.content_text,'')) NOT LIKE {k}");
                cmd.Parameters.AddWithValue(k, $"%{neg.Text}%");
            }
        }

        // One counter t is shared by required and excluded tags, so parameter names never collide:
        // required {a} and excluded {b} become $tag0 and $tag1. Names are compared exactly, and
        // tags are stored lowercased by SetItemTags and RenameTag.
        int t = 0;
        foreach (var name in parsed.RequiredTags)
        {
            var k = "$tag" + t++;
            clauses.Add($"EXISTS (SELECT 1 FROM item_tag it JOIN tag t ON t.id = it.tag_id WHERE it.item_id = i.id AND t.name = {k})");
            cmd.Parameters.AddWithValue(k, name);
        }
        foreach (var name in parsed.ExcludedTags)
        {
            var k = "$tag" + t++;
            clauses.Add($"NOT EXISTS (SELECT 1 FROM item_tag it JOIN tag t ON t.id = it.tag_id WHERE it.item_id = i.id AND t.name = {k})");
            cmd.Parameters.AddWithValue(k, name);
        }

        // Enum values are written into the SQL as integer literals, not as parameters; for
        // example, types that cast to 1 and 3 give "i.type IN (1,3)". The other three lists follow
        // the same pattern.
        if (parsed.Types.Count > 0)
            clauses.Add($"i.type IN ({string.Join(",", parsed.Types.Select(x => (int)x))})");
        if (parsed.ExcludedTypes.Count > 0)
            clauses.Add($"i.type NOT IN ({string.Join(",", parsed.ExcludedTypes.Select(x => (int)x))})");
        if (parsed.Statuses.Count > 0)
            clauses.Add($"i.status IN ({string.Join(",", parsed.Statuses.Select(x => (int)x))})");
        if (parsed.ExcludedStatuses.Count > 0)
            clauses.Add($"i.status NOT IN ({string.Join(",", parsed.ExcludedStatuses.Select(x => (int)x))})");

        // A substring match: "$author" is bound as "%value%", and LIKE ignores ASCII letter case.
        // Site and notebook below use the same form.
        if (parsed.Author != null)
        {
            clauses.Add("i.author LIKE $author");
            cmd.Parameters.AddWithValue("$author", $"%{parsed.Author}%");
        }
        if (parsed.Site != null)
        {
            clauses.Add("i.site LIKE $site");
            cmd.Parameters.AddWithValue("$site", $"%{parsed.Site}%");
        }
        if (parsed.Notebook != null)
        {
            // An item has no notebook column, so the notebook name is reached through the item's
            // section.
            clauses.Add("EXISTS (SELECT 1 FROM section s JOIN notebook n ON n.id = s.notebook_id WHERE s.id = i.section_id AND n.name LIKE $nb)");
            cmd.Parameters.AddWithValue("$nb", $"%{parsed.Notebook}%");
        }
        // After is inclusive and Before is exclusive, which gives a half-open range. The bounds go
        // through ToUtc so they compare as text in the same layout as the stored values.
        if (parsed.After is { } after)
        {
            clauses.Add("i.captured_utc >= $after");
            cmd.Parameters.AddWithValue("$after", ToUtc(after));
        }
        if (parsed.Before is { } before)
        {
            clauses.Add("i.captured_utc < $before");
            cmd.Parameters.AddWithValue("$before", ToUtc(before));
        }

        // Every clause is joined with AND. If there are no clauses, no WHERE is added and every
        // item is returned.
        if (clauses.Count > 0)
            sb.Append("WHERE ").Append(string.Join(" AND ", clauses)).Append(' ');

        // With FTS, rank orders by the index's relevance score, best match first. Without it,
        // results are ordered newest first.
        sb.Append(useFts ? "ORDER BY rank;" : "ORDER BY i.captured_utc DESC;");
        cmd.CommandText = sb.ToString();
        return ReadItems(cmd);
    }

    // ----------------------------------------------------------- commands --

    public int AddLibrary(Library library)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The INSERT and last_insert_rowid run in one command on the same connection, so
        // ExecuteScalar returns the id of the row just inserted.
        cmd.CommandText =
            "INSERT INTO library(name, root_path, created_utc) VALUES($name, $root, $created); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$name", library.Name);
        cmd.Parameters.AddWithValue("$root", library.RootPath);
        cmd.Parameters.AddWithValue("$created", ToUtc(library.CreatedUtc));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int AddNotebook(Notebook notebook)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The position is stored as the caller gives it. Later order changes go through
        // ReorderNotebooks.
        cmd.CommandText = "INSERT INTO notebook(library_id, name, color, position) VALUES($lib, $name, $color, $pos); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$lib", notebook.LibraryId);
        cmd.Parameters.AddWithValue("$name", notebook.Name);
        cmd.Parameters.AddWithValue("$color", (object?)notebook.Color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pos", notebook.Position);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int AddSection(Section section)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO section(notebook_id, parent_section_id, name, color, position) VALUES($nb, $parent, $name, $color, $pos); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$nb", section.NotebookId);
        // A null parent id is stored as SQL NULL, which makes the section top-level.
        cmd.Parameters.AddWithValue("$parent", section.ParentSectionId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$name", section.Name);
        cmd.Parameters.AddWithValue("$color", (object?)section.Color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pos", section.Position);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateNotebook(Notebook notebook)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Only name and color change. library_id and position stay as they are; positions belong
        // to ReorderNotebooks.
        cmd.CommandText = "UPDATE notebook SET name=$name, color=$color WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", notebook.Id);
        cmd.Parameters.AddWithValue("$name", notebook.Name);
        cmd.Parameters.AddWithValue("$color", (object?)notebook.Color ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteNotebook(int notebookId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // With foreign keys on, this cascades to the notebook's sections and from them to their
        // items and everything that hangs off those items.
        cmd.CommandText = "DELETE FROM notebook WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", notebookId);
        cmd.ExecuteNonQuery();
    }

    public void UpdateSection(Section section)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Setting a new parent moves the section within its notebook's tree. notebook_id and
        // position are not touched here.
        cmd.CommandText = "UPDATE section SET parent_section_id=$parent, name=$name, color=$color WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", section.Id);
        cmd.Parameters.AddWithValue("$parent", section.ParentSectionId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$name", section.Name);
        cmd.Parameters.AddWithValue("$color", (object?)section.Color ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteSection(int sectionId)
    {
        using var conn = Open();
        // The descendant walk and every delete share one transaction. If any statement throws, the
        // transaction is disposed without Commit and nothing is removed.
        using var tx = conn.BeginTransaction();

        // Collect the section plus every descendant.
        var toDelete = new List<int> { sectionId };
        // Breadth-first walk. Example: section 1 has children 2 and 3, and 2 has child 4. toDelete
        // becomes [1, 2, 3, 4], and after Reverse the deletes run 4, 3, 2, 1.
        var frontier = new Queue<int>();
        frontier.Enqueue(sectionId);
        while (frontier.Count > 0)
        {
            var current = frontier.Dequeue();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT id FROM section WHERE parent_section_id = $p;";
            cmd.Parameters.AddWithValue("$p", current);
            // The reader and command are disposed at the end of each loop pass, before the next
            // query on the same connection starts.
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var c = r.GetInt32(0);
                toDelete.Add(c);
                frontier.Enqueue(c);
            }
        }

        // Delete children before parents (deepest first).
        toDelete.Reverse();
        // If a cascade has already removed a row, its DELETE here matches nothing, which is
        // harmless. Each delete also cascades to that section's items.
        foreach (var id in toDelete)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM section WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public void ReorderNotebooks(IReadOnlyList<int> orderedNotebookIds) =>
        RewritePositions("notebook", orderedNotebookIds);

    public void ReorderSections(IReadOnlyList<int> orderedSectionIds) =>
        RewritePositions("section", orderedSectionIds);

    /// <summary>
    /// Writes positions 0 to n-1 in list order. For example, [7, 3, 9] sets 7 to 0, 3 to 1 and 9 to
    /// 2. Rows left out of the list keep their old position. If an id appears twice, its last index
    /// wins. All updates commit together.
    /// </summary>
    private void RewritePositions(string table, IReadOnlyList<int> orderedIds)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        for (int i = 0; i < orderedIds.Count; i++)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The table name is put into the SQL text. The only callers pass the fixed names
            // notebook, section, tag, saved_search and saved_set.
            cmd.CommandText = $"UPDATE {table} SET position=$pos WHERE id=$id;";
            cmd.Parameters.AddWithValue("$pos", i);
            cmd.Parameters.AddWithValue("$id", orderedIds[i]);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public int AddItem(Item item)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // aux_text is not set here, so a new item starts with NULL aux_text. The item_ai trigger
        // indexes the row as inserted, and the child-table triggers fill aux_text once
        // annotations, cards or form values are added.
        cmd.CommandText = @"INSERT INTO item(section_id, type, title, source_url, author, site,
                                             captured_utc, status, notes, content_text, file_path, original_path, notes_height, page_color, form_template_id)
                            VALUES($sec, $type, $title, $url, $author, $site, $captured, $status, $notes, $content, $file, $orig, $nh, $pc, $ftid);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$sec", item.SectionId);
        // Enums are stored as their integer values and cast back in ReadItems, so stored rows
        // depend on the numeric value of each enum member.
        cmd.Parameters.AddWithValue("$type", (int)item.Type);
        cmd.Parameters.AddWithValue("$title", item.Title);
        cmd.Parameters.AddWithValue("$url", (object?)item.SourceUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$author", (object?)item.Author ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$site", (object?)item.Site ?? DBNull.Value);
        // The capture time is normalised to UTC text so the captured_utc ordering and the date
        // filters in Search compare like with like.
        cmd.Parameters.AddWithValue("$captured", ToUtc(item.CapturedUtc));
        cmd.Parameters.AddWithValue("$status", (int)item.Status);
        cmd.Parameters.AddWithValue("$notes", (object?)item.Notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$content", (object?)item.ContentText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$file", (object?)item.FilePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$orig", (object?)item.OriginalPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nh", (object?)item.NotesHeight ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pc", (object?)item.PageColor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ftid", (object?)item.FormTemplateId ?? DBNull.Value);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateItem(Item item)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // section_id and captured_utc are not in the SET list, so this never moves an item or
        // changes its capture time. aux_text is also left alone. The update fires item_au, which
        // rewrites the item's FTS entry.
        cmd.CommandText = @"UPDATE item SET type=$type, title=$title, source_url=$url, author=$author,
                                            site=$site, status=$status, notes=$notes,
                                            content_text=$content, file_path=$file, original_path=$orig, notes_height=$nh, page_color=$pc, form_template_id=$ftid
                            WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", item.Id);
        cmd.Parameters.AddWithValue("$type", (int)item.Type);
        cmd.Parameters.AddWithValue("$title", item.Title);
        cmd.Parameters.AddWithValue("$url", (object?)item.SourceUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$author", (object?)item.Author ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$site", (object?)item.Site ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$status", (int)item.Status);
        cmd.Parameters.AddWithValue("$notes", (object?)item.Notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$content", (object?)item.ContentText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$file", (object?)item.FilePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$orig", (object?)item.OriginalPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nh", (object?)item.NotesHeight ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pc", (object?)item.PageColor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ftid", (object?)item.FormTemplateId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Persists a note's display height.</summary>
    public void UpdateItemNotesHeight(int itemId, double height)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Any UPDATE on item fires item_au, so even this height-only change deletes and reinserts
        // the item's FTS entry.
        cmd.CommandText = "UPDATE item SET notes_height=$nh WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.Parameters.AddWithValue("$nh", height);
        cmd.ExecuteNonQuery();
    }

    public void DeleteItem(int itemId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Cascades to the item's tag links, annotations, cards, form values and saved-set
        // memberships, and item_ad removes its FTS entry.
        cmd.CommandText = "DELETE FROM item WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<string> GetTagsForItem(int itemId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Tag names come back in alphabetical order, already lowercase because of how SetItemTags
        // stores them.
        cmd.CommandText = "SELECT t.name FROM tag t JOIN item_tag it ON it.tag_id = t.id WHERE it.item_id = $id ORDER BY t.name;";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    public void SetItemTags(int itemId, IEnumerable<string> tagNames)
    {
        // Normalized and deduplicated up front, so a tag repeating the same name in two
        // different cases/spellings ("Research" and "research") can't reach the INSERT below
        // as two separate loop iterations that both hit the UNIQUE constraint on tag.name.
        var normalized = new List<string>();
        var seen = new HashSet<string>();
        foreach (var raw in tagNames)
        {
            // Example: "  Research " and "research" both become "research" and are kept once. Null
            // and blank entries are skipped.
            var n = (raw ?? string.Empty).Trim().ToLowerInvariant();
            if (n.Length > 0 && seen.Add(n)) normalized.Add(n);
        }

        using var conn = Open();
        using var tx = conn.BeginTransaction();

        // This replaces the whole set of tags: every existing link is removed first, so an empty
        // tagNames leaves the item untagged. Tag rows themselves are kept even when no item uses
        // them any more.
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM item_tag WHERE item_id = $id;";
            del.Parameters.AddWithValue("$id", itemId);
            del.ExecuteNonQuery();
        }

        foreach (var name in normalized)
        {
            int tagId;
            using (var upsert = conn.CreateCommand())
            {
                upsert.Transaction = tx;
                // INSERT OR IGNORE creates the tag only when the name is new, and the following
                // SELECT returns its id in both cases, whether the tag already existed or was just
                // made.
                upsert.CommandText =
                    "INSERT OR IGNORE INTO tag(name) VALUES($n); SELECT id FROM tag WHERE name = $n;";
                upsert.Parameters.AddWithValue("$n", name);
                tagId = Convert.ToInt32(upsert.ExecuteScalar());
            }

            using var link = conn.CreateCommand();
            link.Transaction = tx;
            // OR IGNORE means a link that already exists is not inserted twice.
            link.CommandText = "INSERT OR IGNORE INTO item_tag(item_id, tag_id) VALUES($i, $t);";
            link.Parameters.AddWithValue("$i", itemId);
            link.Parameters.AddWithValue("$t", tagId);
            link.ExecuteNonQuery();
        }

        // One commit covers the delete and every insert. If any step throws, the item keeps its
        // old tags.
        tx.Commit();
    }

    public IReadOnlyList<TagCount> GetTagCounts()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps tags that no item uses, and COUNT over it.item_id counts only real
        // links, so such tags show a count of 0. Sorted by position, then by name.
        cmd.CommandText =
            @"SELECT t.id, t.name, COUNT(it.item_id), t.color, t.parent_tag_id, t.position
              FROM tag t LEFT JOIN item_tag it ON it.tag_id = t.id
              GROUP BY t.id, t.name, t.color, t.parent_tag_id, t.position
              ORDER BY t.position, t.name;";
        using var r = cmd.ExecuteReader();
        var list = new List<TagCount>();
        while (r.Read())
            list.Add(new TagCount(r.GetInt32(0), r.GetString(1), r.GetInt32(2),
                r.IsDBNull(3) ? null : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetInt32(4), r.GetInt32(5)));
        return list;
    }

    public IReadOnlyList<Item> GetItemsByTag(int tagId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Same column order as ItemSelect with the i. alias, as ReadItems needs. Newest first.
        cmd.CommandText = "SELECT i.id, i.section_id, i.type, i.title, i.source_url, i.author, i.site, i.captured_utc, " +
                          "i.status, i.notes, i.content_text, i.file_path, i.original_path, i.notes_height, i.page_color, i.form_template_id " +
                          "FROM item i JOIN item_tag it ON it.item_id = i.id WHERE it.tag_id = $tag ORDER BY i.captured_utc DESC;";
        cmd.Parameters.AddWithValue("$tag", tagId);
        return ReadItems(cmd);
    }

    public IReadOnlyList<Item> FindRelatedItems(int itemId, int limit = 20)
    {
        // A limit of zero or less returns an empty array without querying.
        if (limit <= 0) return Array.Empty<Item>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // shared counts how many of the target item's tags each other item also has. An item is
        // kept if that count is above 0 or if it has the same non-empty site, ignoring case.
        // Example: the target has tags {a, b}; X has {a, b, c} and scores 2, Y has {b} and scores
        // 1, Z has no tags but the same site and scores 0. The order is X, Y, Z, with newer items
        // first within a tie.
        cmd.CommandText =
            "SELECT id, section_id, type, title, source_url, author, site, captured_utc, status, notes, content_text, file_path, original_path, notes_height, page_color, form_template_id, shared FROM (" +
            "  SELECT i.id, i.section_id, i.type, i.title, i.source_url, i.author, i.site," +
            "  i.captured_utc, i.status, i.notes, i.content_text, i.file_path, i.original_path," +
            "  i.notes_height, i.page_color, i.form_template_id," +
            "  (SELECT COUNT(*) FROM item_tag it WHERE it.item_id = i.id" +
            "     AND it.tag_id IN (SELECT tag_id FROM item_tag WHERE item_id = $id)) AS shared" +
            "  FROM item i WHERE i.id <> $id)" +
            " WHERE shared > 0 OR (site IS NOT NULL AND site <> '' AND site = $site COLLATE NOCASE)" +
            " ORDER BY shared DESC, captured_utc DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$id", itemId);
        // The site is looked up first on the same connection. When it is null it is bound as NULL,
        // and "site = NULL" is never true, so only items that share tags are returned.
        cmd.Parameters.AddWithValue("$site", (object?)GetItemSite(conn, itemId) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$limit", limit);
        // The outer SELECT has shared as a 17th column. ReadItems only reads ordinals 0 to 15, so
        // shared affects the ordering but is not returned.
        return ReadItems(cmd);
    }

    /// <summary>
    /// Returns null both when the item does not exist and when its site is NULL.
    /// </summary>
    private static string? GetItemSite(SqliteConnection conn, int itemId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT site FROM item WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        var raw = cmd.ExecuteScalar();
        return raw is null or DBNull ? null : (string)raw;
    }

    public void RenameTag(int tagId, string newName)
    {
        // Normalised the same way as SetItemTags, so the existing-name check below compares like
        // with like. A blank new name does nothing.
        var name = (newName ?? string.Empty).Trim().ToLowerInvariant();
        if (name.Length == 0) return;

        using var conn = Open();
        int? existing;
        using (var find = conn.CreateCommand())
        {
            // Excluding the tag's own id means renaming a tag to its current name finds no other
            // tag and becomes a plain update, not a merge with itself.
            find.CommandText = "SELECT id FROM tag WHERE name = $n AND id <> $id;";
            find.Parameters.AddWithValue("$n", name);
            find.Parameters.AddWithValue("$id", tagId);
            var raw = find.ExecuteScalar();
            existing = raw is null or DBNull ? (int?)null : Convert.ToInt32(raw);
        }

        if (existing is { } existingId)
        {
            // When the name is taken, the two tags are merged instead of renamed. Example:
            // renaming tag 5 to "ai" while tag 3 is already "ai" moves tag 5's items onto 3, lifts
            // 5's child tags to top level and deletes 5.
            MergeInto(conn, tagId, existingId);
            return;
        }

        using var rename = conn.CreateCommand();
        rename.CommandText = "UPDATE tag SET name = $n WHERE id = $id;";
        rename.Parameters.AddWithValue("$n", name);
        rename.Parameters.AddWithValue("$id", tagId);
        rename.ExecuteNonQuery();
    }

    public void MergeTags(int sourceTagId, int targetTagId)
    {
        // Without this guard, merging a tag into itself would copy its links onto itself and then
        // delete the tag along with them.
        if (sourceTagId == targetTagId) return;
        using var conn = Open();
        MergeInto(conn, sourceTagId, targetTagId);
    }

    /// <summary>
    /// Uses the caller's open connection and wraps its three steps in one transaction, so a failure
    /// leaves both tags as they were.
    /// </summary>
    private static void MergeInto(SqliteConnection conn, int sourceTagId, int targetTagId)
    {
        using var tx = conn.BeginTransaction();

        using (var move = conn.CreateCommand())
        {
            move.Transaction = tx;
            // OR IGNORE skips items that already carry the target tag, so an item tagged with both
            // ends up with a single link.
            move.CommandText = "INSERT OR IGNORE INTO item_tag(item_id, tag_id) SELECT item_id, $target FROM item_tag WHERE tag_id = $source;";
            move.Parameters.AddWithValue("$target", targetTagId);
            move.Parameters.AddWithValue("$source", sourceTagId);
            move.ExecuteNonQuery();
        }

        using (var orphan = conn.CreateCommand())
        {
            orphan.Transaction = tx;
            // Child tags of the source become top-level. They are not moved under the target.
            // parent_tag_id has no foreign key, so without this they would point at a deleted id.
            orphan.CommandText = "UPDATE tag SET parent_tag_id = NULL WHERE parent_tag_id = $source;";
            orphan.Parameters.AddWithValue("$source", sourceTagId);
            orphan.ExecuteNonQuery();
        }

        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            // The delete cascades the source's item_tag rows, which is why the copy has to come
            // before it.
            del.CommandText = "DELETE FROM tag WHERE id = $source;";
            del.Parameters.AddWithValue("$source", sourceTagId);
            del.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public void DeleteTag(int tagId)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var orphan = conn.CreateCommand())
        {
            orphan.Transaction = tx;
            // Children become top-level before the delete because parent_tag_id has no foreign key
            // that could cascade or clear it.
            orphan.CommandText = "UPDATE tag SET parent_tag_id = NULL WHERE parent_tag_id = $id;";
            orphan.Parameters.AddWithValue("$id", tagId);
            orphan.ExecuteNonQuery();
        }

        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            // The tag's item links go with it through the item_tag cascade.
            del.CommandText = "DELETE FROM tag WHERE id = $id;";
            del.Parameters.AddWithValue("$id", tagId);
            del.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public void SetTagColor(int tagId, string? color)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE tag SET color = $c WHERE id = $id;";
        // A null color clears the stored color.
        cmd.Parameters.AddWithValue("$c", (object?)color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", tagId);
        cmd.ExecuteNonQuery();
    }

    public void UpdateTagParent(int tagId, int? parentTagId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The walk up from the new parent must not reach the tag itself, or the move would make a cycle.
        cmd.CommandText = "WITH RECURSIVE up(x) AS (SELECT $p UNION SELECT parent_tag_id FROM tag JOIN up ON tag.id = up.x) " +
                          "SELECT COUNT(*) FROM up WHERE x = $id;";
        // A null parent starts the walk at NULL. NULL matches no id and joins no row, so the count
        // is 0 and the tag is moved to top level.
        cmd.Parameters.AddWithValue("$p", parentTagId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", tagId);
        // A move that would form a loop is silently ignored: nothing is written and no exception
        // is thrown.
        if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) return;
        // The same command is reused, and $p and $id stay bound from the check above.
        cmd.CommandText = "UPDATE tag SET parent_tag_id = $p WHERE id = $id;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Tag order is stored in tag.position and read back by GetTagCounts.
    /// </summary>
    public void ReorderTags(IReadOnlyList<int> orderedTagIds) => RewritePositions("tag", orderedTagIds);

    // ---------------------------------------------------------- annotations --

    public IReadOnlyList<PdfAnnotation> GetAnnotations(int itemId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Creation time orders the annotations, and id breaks ties between annotations stamped at
        // the same instant.
        cmd.CommandText = "SELECT id, item_id, page_index, kind, color, created_utc, start_word, end_word, norm_x, norm_y, text " +
                          "FROM pdf_annotation WHERE item_id = $id ORDER BY created_utc, id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        var list = new List<PdfAnnotation>();
        while (r.Read())
            list.Add(new PdfAnnotation
            {
                Id = r.GetInt32(0),
                ItemId = r.GetInt32(1),
                PageIndex = r.GetInt32(2),
                Kind = (AnnotationKind)r.GetInt32(3),
                Color = r.GetString(4),
                CreatedUtc = ParseUtc(r.GetString(5)),
                StartWord = r.IsDBNull(6) ? null : r.GetInt32(6),
                EndWord = r.IsDBNull(7) ? null : r.GetInt32(7),
                NormX = r.IsDBNull(8) ? null : r.GetDouble(8),
                NormY = r.IsDBNull(9) ? null : r.GetDouble(9),
                Text = r.IsDBNull(10) ? null : r.GetString(10)
            });
        return list;
    }

    public int AddAnnotation(PdfAnnotation a)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Each insert fires ann_ai, which recomputes the item's aux_text, and that update in turn
        // rewrites the item's FTS entry.
        cmd.CommandText = "INSERT INTO pdf_annotation(item_id, page_index, kind, color, created_utc, start_word, end_word, norm_x, norm_y, text) " +
                          "VALUES($item, $page, $kind, $color, $created, $start, $end, $nx, $ny, $text); SELECT last_insert_rowid();";
        // BindAnnotation supplies every shared value. $created is added only for inserts, so an
        // update keeps the original creation time.
        BindAnnotation(cmd, a);
        cmd.Parameters.AddWithValue("$created", ToUtc(a.CreatedUtc));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateAnnotation(PdfAnnotation a)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // item_id and created_utc are not in the SET list, so an annotation stays on its item with
        // its first timestamp. The row is picked by $aid so it does not clash with the parameters
        // BindAnnotation adds.
        cmd.CommandText = "UPDATE pdf_annotation SET page_index=$page, kind=$kind, color=$color, start_word=$start, end_word=$end, norm_x=$nx, norm_y=$ny, text=$text WHERE id=$aid;";
        BindAnnotation(cmd, a);
        cmd.Parameters.AddWithValue("$aid", a.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteAnnotation(int annotationId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Fires ann_ad, which takes the annotation's text out of the item's aux_text.
        cmd.CommandText = "DELETE FROM pdf_annotation WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", annotationId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the values shared by insert and update. Each nullable field becomes DBNull when it has
    /// no value, because AddWithValue cannot take a C# null.
    /// </summary>
    private static void BindAnnotation(SqliteCommand cmd, PdfAnnotation a)
    {
        cmd.Parameters.AddWithValue("$item", a.ItemId);
        cmd.Parameters.AddWithValue("$page", a.PageIndex);
        cmd.Parameters.AddWithValue("$kind", (int)a.Kind);
        cmd.Parameters.AddWithValue("$color", a.Color);
        cmd.Parameters.AddWithValue("$start", (object?)a.StartWord ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$end", (object?)a.EndWord ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nx", (object?)a.NormX ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ny", (object?)a.NormY ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$text", (object?)a.Text ?? DBNull.Value);
    }

    // ----------------------------------------------------------- cards --

    public IReadOnlyList<ScrapbookCard> GetCards(int itemId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Sorted by z_order, with id breaking ties, so cards that share a z_order always come back
        // in the same order.
        cmd.CommandText = "SELECT id, item_id, kind, x, y, width, height, z_order, color, title, text, url, file_path, created_utc " +
                          "FROM scrapbook_card WHERE item_id = $id ORDER BY z_order, id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        var list = new List<ScrapbookCard>();
        while (r.Read())
            list.Add(new ScrapbookCard
            {
                Id = r.GetInt32(0),
                ItemId = r.GetInt32(1),
                Kind = (CardKind)r.GetInt32(2),
                X = r.GetDouble(3),
                Y = r.GetDouble(4),
                Width = r.GetDouble(5),
                Height = r.GetDouble(6),
                ZOrder = r.GetInt32(7),
                Color = r.IsDBNull(8) ? null : r.GetString(8),
                Title = r.IsDBNull(9) ? null : r.GetString(9),
                Text = r.IsDBNull(10) ? null : r.GetString(10),
                Url = r.IsDBNull(11) ? null : r.GetString(11),
                FilePath = r.IsDBNull(12) ? null : r.GetString(12),
                CreatedUtc = ParseUtc(r.GetString(13))
            });
        return list;
    }

    public int AddCard(ScrapbookCard c)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Each insert fires card_ai, which folds the card's title, text and url into the item's
        // aux_text and so into search.
        cmd.CommandText = "INSERT INTO scrapbook_card(item_id, kind, x, y, width, height, z_order, color, title, text, url, file_path, created_utc) " +
                          "VALUES($item, $kind, $x, $y, $w, $h, $z, $color, $title, $text, $url, $file, $created); SELECT last_insert_rowid();";
        // $created is added only here; UpdateCard leaves created_utc as it is.
        BindCard(cmd, c);
        cmd.Parameters.AddWithValue("$created", ToUtc(c.CreatedUtc));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateCard(ScrapbookCard c)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // item_id and created_utc are not updated, so a card never changes page through this
        // method.
        cmd.CommandText = "UPDATE scrapbook_card SET kind=$kind, x=$x, y=$y, width=$w, height=$h, z_order=$z, " +
                          "color=$color, title=$title, text=$text, url=$url, file_path=$file WHERE id=$cid;";
        BindCard(cmd, c);
        cmd.Parameters.AddWithValue("$cid", c.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteCard(int cardId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Fires card_ad, which recomputes the item's aux_text without this card.
        cmd.CommandText = "DELETE FROM scrapbook_card WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", cardId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds every card field that both insert and update write. The nullable text fields become
    /// DBNull when they are absent.
    /// </summary>
    private static void BindCard(SqliteCommand cmd, ScrapbookCard c)
    {
        cmd.Parameters.AddWithValue("$item", c.ItemId);
        cmd.Parameters.AddWithValue("$kind", (int)c.Kind);
        cmd.Parameters.AddWithValue("$x", c.X);
        cmd.Parameters.AddWithValue("$y", c.Y);
        cmd.Parameters.AddWithValue("$w", c.Width);
        cmd.Parameters.AddWithValue("$h", c.Height);
        cmd.Parameters.AddWithValue("$z", c.ZOrder);
        cmd.Parameters.AddWithValue("$color", (object?)c.Color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$title", (object?)c.Title ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$text", (object?)c.Text ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$url", (object?)c.Url ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$file", (object?)c.FilePath ?? DBNull.Value);
    }

    // ------------------------------------------------------ form templates --

    public IReadOnlyList<FormTemplate> GetTemplates()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Most recently updated first. A higher id wins a tie, so among templates with equal
        // timestamps the newer row comes first.
        cmd.CommandText = "SELECT id, name, description, page_color, created_utc, updated_utc FROM form_template ORDER BY updated_utc DESC, id DESC;";
        using var r = cmd.ExecuteReader();
        var list = new List<FormTemplate>();
        while (r.Read()) list.Add(ReadTemplate(r));
        return list;
    }

    public FormTemplate? GetTemplate(int templateId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, description, page_color, created_utc, updated_utc FROM form_template WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", templateId);
        using var r = cmd.ExecuteReader();
        // Returns null when no template has that id.
        return r.Read() ? ReadTemplate(r) : null;
    }

    /// <summary>
    /// Reads by ordinal, so both template queries must select the same six columns in this order.
    /// </summary>
    private static FormTemplate ReadTemplate(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0), Name = r.GetString(1),
        Description = r.IsDBNull(2) ? null : r.GetString(2),
        PageColor = r.IsDBNull(3) ? null : r.GetString(3),
        CreatedUtc = ParseUtc(r.GetString(4)),
        UpdatedUtc = ParseUtc(r.GetString(5))
    };

    public int AddTemplate(FormTemplate t)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO form_template(name, description, page_color, created_utc, updated_utc) " +
                          "VALUES($name, $desc, $pc, $created, $updated); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$name", t.Name);
        cmd.Parameters.AddWithValue("$desc", (object?)t.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pc", (object?)t.PageColor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created", ToUtc(t.CreatedUtc));
        cmd.Parameters.AddWithValue("$updated", ToUtc(t.UpdatedUtc));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateTemplate(FormTemplate t)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // created_utc is not touched. updated_utc is taken from the caller's object, not stamped
        // here.
        cmd.CommandText = "UPDATE form_template SET name=$name, description=$desc, page_color=$pc, updated_utc=$updated WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", t.Id);
        cmd.Parameters.AddWithValue("$name", t.Name);
        cmd.Parameters.AddWithValue("$desc", (object?)t.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pc", (object?)t.PageColor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updated", ToUtc(t.UpdatedUtc));
        cmd.ExecuteNonQuery();
    }

    public void DeleteTemplate(int templateId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Cascades to the template's elements and from them to every form_value that refers to
        // those elements. Items keep their form_template_id, because that column has no foreign
        // key.
        cmd.CommandText = "DELETE FROM form_template WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", templateId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<FormTemplateElement> GetTemplateElements(int templateId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // One flat list holds both top-level elements and the fields of repeatable rows. A row
        // field is marked by ParentElementId.
        cmd.CommandText = "SELECT id, template_id, parent_element_id, kind, field_key, x, y, width, height, z_order, " +
                          "color, title, text, url, file_path, config, created_utc FROM form_template_element " +
                          "WHERE template_id = $id ORDER BY z_order, id;";
        cmd.Parameters.AddWithValue("$id", templateId);
        using var r = cmd.ExecuteReader();
        var list = new List<FormTemplateElement>();
        while (r.Read())
            list.Add(new FormTemplateElement
            {
                Id = r.GetInt32(0),
                TemplateId = r.GetInt32(1),
                ParentElementId = r.IsDBNull(2) ? null : r.GetInt32(2),
                Kind = (FieldKind)r.GetInt32(3),
                FieldKey = r.GetString(4),
                X = r.GetDouble(5), Y = r.GetDouble(6), Width = r.GetDouble(7), Height = r.GetDouble(8),
                ZOrder = r.GetInt32(9),
                Color = r.IsDBNull(10) ? null : r.GetString(10),
                Title = r.IsDBNull(11) ? null : r.GetString(11),
                Text = r.IsDBNull(12) ? null : r.GetString(12),
                Url = r.IsDBNull(13) ? null : r.GetString(13),
                FilePath = r.IsDBNull(14) ? null : r.GetString(14),
                Config = r.IsDBNull(15) ? null : r.GetString(15),
                CreatedUtc = ParseUtc(r.GetString(16))
            });
        return list;
    }

    public int AddTemplateElement(FormTemplateElement e)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO form_template_element(template_id, parent_element_id, kind, field_key, x, y, width, height, " +
                          "z_order, color, title, text, url, file_path, config, created_utc) " +
                          "VALUES($tpl, $parent, $kind, $key, $x, $y, $w, $h, $z, $color, $title, $text, $url, $file, $config, $created); " +
                          "SELECT last_insert_rowid();";
        // BindElement binds everything but the creation time, which only the insert writes.
        BindElement(cmd, e);
        cmd.Parameters.AddWithValue("$created", ToUtc(e.CreatedUtc));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateTemplateElement(FormTemplateElement e)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // template_id is not in the SET list, so an element cannot move to another template here.
        cmd.CommandText = "UPDATE form_template_element SET parent_element_id=$parent, kind=$kind, field_key=$key, x=$x, y=$y, " +
                          "width=$w, height=$h, z_order=$z, color=$color, title=$title, text=$text, url=$url, file_path=$file, " +
                          "config=$config WHERE id=$eid;";
        BindElement(cmd, e);
        cmd.Parameters.AddWithValue("$eid", e.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteTemplateElement(int elementId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Cascades to child elements through parent_element_id and to form values that refer to
        // this element or its children.
        cmd.CommandText = "DELETE FROM form_template_element WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", elementId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the fields shared by insert and update. The nullable fields become DBNull when they
    /// have no value.
    /// </summary>
    private static void BindElement(SqliteCommand cmd, FormTemplateElement e)
    {
        cmd.Parameters.AddWithValue("$tpl", e.TemplateId);
        cmd.Parameters.AddWithValue("$parent", (object?)e.ParentElementId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$kind", (int)e.Kind);
        cmd.Parameters.AddWithValue("$key", e.FieldKey);
        cmd.Parameters.AddWithValue("$x", e.X);
        cmd.Parameters.AddWithValue("$y", e.Y);
        cmd.Parameters.AddWithValue("$w", e.Width);
        cmd.Parameters.AddWithValue("$h", e.Height);
        cmd.Parameters.AddWithValue("$z", e.ZOrder);
        cmd.Parameters.AddWithValue("$color", (object?)e.Color ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$title", (object?)e.Title ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$text", (object?)e.Text ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$url", (object?)e.Url ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$file", (object?)e.FilePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$config", (object?)e.Config ?? DBNull.Value);
    }

    // ------------------------------------------------------- form values --

    public IReadOnlyList<FormValue> GetFormValues(int itemId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Grouped by element, with repeatable rows in index order inside each element.
        cmd.CommandText = "SELECT id, item_id, element_id, row_index, text, bool, file_path FROM form_value WHERE item_id = $id ORDER BY element_id, row_index;";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        var list = new List<FormValue>();
        while (r.Read())
            list.Add(new FormValue
            {
                Id = r.GetInt32(0), ItemId = r.GetInt32(1), ElementId = r.GetInt32(2), RowIndex = r.GetInt32(3),
                Text = r.IsDBNull(4) ? null : r.GetString(4),
                Bool = r.IsDBNull(5) ? null : r.GetInt32(5) != 0,
                FilePath = r.IsDBNull(6) ? null : r.GetString(6)
            });
        return list;
    }

    public void UpsertFormValue(FormValue v)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The UNIQUE (item_id, element_id, row_index) constraint is what ON CONFLICT targets. A
        // second call with the same triple overwrites text, bool and file_path and keeps the row
        // id. Insert and update both fire the fval triggers.
        cmd.CommandText = "INSERT INTO form_value(item_id, element_id, row_index, text, bool, file_path) " +
                          "VALUES($item, $el, $row, $text, $bool, $file) " +
                          "ON CONFLICT(item_id, element_id, row_index) DO UPDATE SET text=$text, bool=$bool, file_path=$file;";
        cmd.Parameters.AddWithValue("$item", v.ItemId);
        cmd.Parameters.AddWithValue("$el", v.ElementId);
        cmd.Parameters.AddWithValue("$row", v.RowIndex);
        cmd.Parameters.AddWithValue("$text", (object?)v.Text ?? DBNull.Value);
        // Stored as 1 for true, 0 for false and NULL for no value, which is the reverse of the
        // mapping in GetFormValues.
        cmd.Parameters.AddWithValue("$bool", v.Bool is null ? DBNull.Value : (v.Bool.Value ? 1 : 0));
        cmd.Parameters.AddWithValue("$file", (object?)v.FilePath ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteFormValue(int itemId, int elementId, int rowIndex)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Removes exactly one value cell. Deleting a cell that does not exist does nothing.
        cmd.CommandText = "DELETE FROM form_value WHERE item_id=$item AND element_id=$el AND row_index=$row;";
        cmd.Parameters.AddWithValue("$item", itemId);
        cmd.Parameters.AddWithValue("$el", elementId);
        cmd.Parameters.AddWithValue("$row", rowIndex);
        cmd.ExecuteNonQuery();
    }

    public void DeleteFormRow(int itemId, int repeatableElementId, int rowIndex)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Children of THIS repeatable element only — a row at the same index belonging
        // to a different repeatable must never be caught, so the element id is in the filter.
        cmd.CommandText = "DELETE FROM form_value WHERE item_id=$item AND row_index=$row " +
                          "AND element_id IN (SELECT id FROM form_template_element WHERE parent_element_id=$rep);";
        // Only the given row index is removed; later rows keep their indexes. Example: with rows
        // 0, 1 and 2, deleting row 1 leaves rows 0 and 2.
        cmd.Parameters.AddWithValue("$item", itemId);
        cmd.Parameters.AddWithValue("$row", rowIndex);
        cmd.Parameters.AddWithValue("$rep", repeatableElementId);
        cmd.ExecuteNonQuery();
    }

    public int CountFormsUsingTemplate(int templateId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Counts items by their form_template_id. No foreign key links that column to
        // form_template.
        cmd.CommandText = "SELECT COUNT(*) FROM item WHERE form_template_id = $id;";
        cmd.Parameters.AddWithValue("$id", templateId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Runs the command on the caller's connection, which is still open because the caller's using
    /// declaration outlives this call. Each field is read by ordinal in ItemSelect order, NULL
    /// columns become null properties, and the stored integers are cast back to the enum types.
    /// </summary>
    private static List<Item> ReadItems(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        var list = new List<Item>();
        while (r.Read())
        {
            list.Add(new Item
            {
                Id = r.GetInt32(0),
                SectionId = r.GetInt32(1),
                Type = (ItemType)r.GetInt32(2),
                Title = r.GetString(3),
                SourceUrl = r.IsDBNull(4) ? null : r.GetString(4),
                Author = r.IsDBNull(5) ? null : r.GetString(5),
                Site = r.IsDBNull(6) ? null : r.GetString(6),
                CapturedUtc = ParseUtc(r.GetString(7)),
                Status = (ItemStatus)r.GetInt32(8),
                Notes = r.IsDBNull(9) ? null : r.GetString(9),
                ContentText = r.IsDBNull(10) ? null : r.GetString(10),
                FilePath = r.IsDBNull(11) ? null : r.GetString(11),
                OriginalPath = r.IsDBNull(12) ? null : r.GetString(12),
                NotesHeight = r.IsDBNull(13) ? null : r.GetDouble(13),
                PageColor = r.IsDBNull(14) ? null : r.GetString(14),
                FormTemplateId = r.IsDBNull(15) ? null : r.GetInt32(15)
            });
        }
        return list;
    }

    // ------------------------------------------------------------ search ---

    /// <summary>
    /// Builds the MATCH expression handed to FTS5 for an already-parsed query, or null when
    /// there are no positive free-text terms at all. Positive terms are joined with AND or OR;
    /// negated terms are appended with NOT, and <paramref name="handledNegatives"/> reports
    /// that they were already taken care of here.
    /// </summary>
    private static string? BuildFtsMatch(SearchQuery query, out bool handledNegatives)
    {
        handledNegatives = false;
        // Returning null tells Search to skip the index, scan the item table and apply negative
        // terms with NOT LIKE.
        if (query.PositiveTerms.Count == 0)
            return null;

        var sb = new StringBuilder();
        // Example: terms a, b (marked OR with the previous term) and c render as "a"* OR "b"* AND
        // "c"*.
        for (int i = 0; i < query.PositiveTerms.Count; i++)
        {
            if (i > 0)
                sb.Append(query.PositiveTerms[i].OrWithPrevious ? " OR " : " AND ");
            sb.Append(RenderTerm(query.PositiveTerms[i]));
        }

        if (query.NegativeTerms.Count > 0)
        {
            var positives = sb.ToString();
            // Wrap the positives in parentheses so each NOT applies to the whole expression.
            sb.Clear().Append('(').Append(positives).Append(')');
            foreach (var neg in query.NegativeTerms)
                sb.Append(" NOT ").Append(RenderTerm(neg));
            // Set only when negatives were written into the MATCH expression. With no negatives it
            // stays false, and Search's loop over NegativeTerms then has nothing to add.
            handledNegatives = true;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Renders a single term as FTS5 MATCH syntax, doubling any embedded double-quote per the
    /// FTS5 string-escaping rule. A phrase ("…") must match exactly as entered — no prefix
    /// expansion applied. A plain word keeps its trailing '*', matching either a whole token
    /// or its prefix.
    /// </summary>
    private static string RenderTerm(FreeTextTerm term)
    {
        // Example: the word say "hi", not a phrase, becomes "say ""hi"""*. As a phrase it becomes
        // "say ""hi""" with no star.
        var escaped = term.Text.Replace("\"", "\"\"");
        string body = term.Phrase ? "\"" + escaped + "\"" : "\"" + escaped + "\"*";
        // A column-qualified term gets an FTS5 column filter, for example {title} : "x"*, so it
        // only matches inside that column.
        return term.Column == null ? body : "{" + term.Column + "} : " + body;
    }

    /// <summary>
    /// item_fts is an external-content index over item. To remove an entry, the special 'delete'
    /// insert must be given the old column values exactly as they were indexed, which is why
    /// item_ad and item_au pass the old row. An update is a delete followed by a reinsert of the
    /// new values.
    /// </summary>
    private const string ItemFtsTriggers = @"CREATE TRIGGER item_ai AFTER INSERT ON item BEGIN
    INSERT INTO item_fts(rowid, title, notes, content_text, aux_text)
    VALUES (new.id, new.title, new.notes, new.content_text, new.aux_text);
END;

CREATE TRIGGER item_ad AFTER DELETE ON item BEGIN
    INSERT INTO item_fts(item_fts, rowid, title, notes, content_text, aux_text)
    VALUES ('delete', old.id, old.title, old.notes, old.content_text, old.aux_text);
END;

CREATE TRIGGER item_au AFTER UPDATE ON item BEGIN
    INSERT INTO item_fts(item_fts, rowid, title, notes, content_text, aux_text)
    VALUES ('delete', old.id, old.title, old.notes, old.content_text, old.aux_text);
    INSERT INTO item_fts(rowid, title, notes, content_text, aux_text)
    VALUES (new.id, new.title, new.notes, new.content_text, new.aux_text);
END;";

    // --------------------------------------------------------------- saved --

    public IReadOnlyList<SavedSearch> GetSavedSearches()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Ordered by position, with name breaking ties.
        cmd.CommandText = "SELECT id, name, query, created_utc, position FROM saved_search ORDER BY position, name;";
        using var r = cmd.ExecuteReader();
        var list = new List<SavedSearch>();
        while (r.Read())
            list.Add(new SavedSearch
            {
                Id = r.GetInt32(0),
                Name = r.GetString(1),
                Query = r.GetString(2),
                CreatedUtc = ParseUtc(r.GetString(3)),
                Position = r.GetInt32(4)
            });
        return list;
    }

    public int AddSavedSearch(string name, string query)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The position is computed inside the same INSERT, one past the current highest. Example:
        // existing positions 0, 1 and 4 give the new search 5, and an empty table gives 0.
        cmd.CommandText = "INSERT INTO saved_search(name, query, created_utc, position) " +
                          "VALUES($n, $q, $c, (SELECT COALESCE(MAX(position) + 1, 0) FROM saved_search)); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$q", query);
        // The creation time is stamped here in UTC; the caller does not supply it.
        cmd.Parameters.AddWithValue("$c", ToUtc(DateTime.UtcNow));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void RenameSavedSearch(int id, string name)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Only the name changes; the query and position stay.
        cmd.CommandText = "UPDATE saved_search SET name = $n WHERE id = $id;";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void UpdateSavedSearchQuery(int id, string query)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The stored query is text that is re-run through Search each time, so changing it changes
        // the results from then on.
        cmd.CommandText = "UPDATE saved_search SET query = $q WHERE id = $id;";
        cmd.Parameters.AddWithValue("$q", query);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteSavedSearch(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM saved_search WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Saved-search order is stored in saved_search.position.
    /// </summary>
    public void ReorderSavedSearches(IReadOnlyList<int> orderedIds) => RewritePositions("saved_search", orderedIds);

    public IReadOnlyList<SavedSet> GetSavedSets()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps empty sets, and COUNT over si.item_id gives them 0 members.
        cmd.CommandText = "SELECT s.id, s.name, s.source_query, s.created_utc, s.position, COUNT(si.item_id) " +
                          "FROM saved_set s LEFT JOIN saved_set_item si ON si.set_id = s.id " +
                          "GROUP BY s.id, s.name, s.source_query, s.created_utc, s.position ORDER BY s.position, s.name;";
        using var r = cmd.ExecuteReader();
        var list = new List<SavedSet>();
        while (r.Read())
            list.Add(new SavedSet
            {
                Id = r.GetInt32(0),
                Name = r.GetString(1),
                SourceQuery = r.IsDBNull(2) ? null : r.GetString(2),
                CreatedUtc = ParseUtc(r.GetString(3)),
                Position = r.GetInt32(4),
                ItemCount = r.GetInt32(5)
            });
        return list;
    }

    public int AddSavedSet(string name, string? sourceQuery, IEnumerable<int> itemIds)
    {
        using var conn = Open();
        // Creating the set and adding its members share one transaction. If any member insert
        // throws, for example through a foreign-key error for an item id that does not exist (OR
        // IGNORE does not cover foreign keys), the set is not created either.
        using var tx = conn.BeginTransaction();
        int id;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // New sets go after the last one, using the same MAX + 1 rule as saved searches.
            cmd.CommandText = "INSERT INTO saved_set(name, source_query, created_utc, position) " +
                              "VALUES($n, $q, $c, (SELECT COALESCE(MAX(position) + 1, 0) FROM saved_set)); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$q", (object?)sourceQuery ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$c", ToUtc(DateTime.UtcNow));
            id = Convert.ToInt32(cmd.ExecuteScalar());
        }
        // Runs on the same connection and transaction as the insert above, so the new set's id can
        // be used before the commit.
        InsertSetMembers(conn, tx, id, itemIds);
        tx.Commit();
        return id;
    }

    public void RenameSavedSet(int id, string name)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE saved_set SET name = $n WHERE id = $id;";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteSavedSet(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Cascades to the set's membership rows. The items themselves stay.
        cmd.CommandText = "DELETE FROM saved_set WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void ReorderSavedSets(IReadOnlyList<int> orderedIds) => RewritePositions("saved_set", orderedIds);

    public IReadOnlyList<Item> GetSetItems(int setId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Hand-set membership order comes first, and capture time breaks ties between equal
        // positions.
        cmd.CommandText = "SELECT i.id, i.section_id, i.type, i.title, i.source_url, i.author, i.site, i.captured_utc, " +
                          "i.status, i.notes, i.content_text, i.file_path, i.original_path, i.notes_height, i.page_color, i.form_template_id " +
                          "FROM item i JOIN saved_set_item si ON si.item_id = i.id WHERE si.set_id = $set ORDER BY si.position, i.captured_utc DESC;";
        cmd.Parameters.AddWithValue("$set", setId);
        return ReadItems(cmd);
    }

    public void AddItemsToSet(int setId, IEnumerable<int> itemIds)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // New members are appended after the set's current highest position.
        InsertSetMembers(conn, tx, setId, itemIds);
        tx.Commit();
    }

    public void RemoveItemFromSet(int setId, int itemId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Other members keep their positions, so this can leave a gap, which only affects relative
        // order.
        cmd.CommandText = "DELETE FROM saved_set_item WHERE set_id = $set AND item_id = $item;";
        cmd.Parameters.AddWithValue("$set", setId);
        cmd.Parameters.AddWithValue("$item", itemId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Positions continue from the set's highest. next is incremented even when OR IGNORE skips an
    /// item that is already a member. Example: a set at positions 0 to 2, given [10, 11] where 10
    /// is already in it, leaves 10 at its old position and puts 11 at 4.
    /// </summary>
    private static void InsertSetMembers(SqliteConnection conn, SqliteTransaction tx, int setId, IEnumerable<int> itemIds)
    {
        int next;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COALESCE(MAX(position) + 1, 0) FROM saved_set_item WHERE set_id = $set;";
            cmd.Parameters.AddWithValue("$set", setId);
            next = Convert.ToInt32(cmd.ExecuteScalar());
        }
        foreach (var itemId in itemIds)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR IGNORE INTO saved_set_item(set_id, item_id, position) VALUES($set, $item, $pos);";
            cmd.Parameters.AddWithValue("$set", setId);
            cmd.Parameters.AddWithValue("$item", itemId);
            cmd.Parameters.AddWithValue("$pos", next++);
            cmd.ExecuteNonQuery();
        }
    }

    // -------------------------------------------------------------- settings --

    public string? GetSetting(string key)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // key is the primary key, so there is at most one row per key.
        cmd.CommandText = "SELECT value FROM db_setting WHERE key = $k;";
        cmd.Parameters.AddWithValue("$k", key);
        var raw = cmd.ExecuteScalar();
        // Returns null both for a missing key and for a key whose value is NULL.
        return raw is null or DBNull ? null : (string)raw;
    }

    public IReadOnlyDictionary<string, string> GetSettings()
    {
        var dict = new Dictionary<string, string>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Rows with a NULL value are skipped so the dictionary never holds null values.
        cmd.CommandText = "SELECT key, value FROM db_setting WHERE value IS NOT NULL;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetString(0)] = r.GetString(1);
        return dict;
    }

    public void SetSetting(string key, string? value)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A null value removes the key entirely, so GetSetting returns null for it afterwards.
        if (value is null)
        {
            cmd.CommandText = "DELETE FROM db_setting WHERE key = $k;";
            cmd.Parameters.AddWithValue("$k", key);
        }
        else
        {
            // Upsert: excluded.value is the value that was offered, so an existing key is
            // overwritten in place.
            cmd.CommandText = "INSERT INTO db_setting(key, value) VALUES($k, $v) " +
                              "ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
        }
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Converts to UTC before formatting. A Local or Unspecified value is treated as local time.
    /// The "o" format gives one fixed-width round-trip text, so stored times sort and compare
    /// correctly as strings.
    /// </summary>
    private static string ToUtc(DateTime value) => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the UTC kind that the stored text records, so values written by ToUtc
    /// come back as UTC DateTimes.
    /// </summary>
    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// SQL expression recomputing an item row's <c>aux_text</c> content — the concatenation of
    /// everything that lives in the child tables (PDF annotation text, scrapbook card
    /// title/text/url, filled form values) that a MATCH over the item's own
    /// title/notes/content_text can't see. <paramref name="itemId"/> is interpolated literally
    /// per call site (a correlation reference like <c>new.item_id</c> inside a child-table
    /// trigger, or <c>item.id</c> for the backfill UPDATE).
    /// </summary>
    private static string AuxRecompute(string itemId) =>
        "trim(coalesce((SELECT group_concat(text, ' ') FROM pdf_annotation WHERE item_id = " + itemId + " AND text IS NOT NULL AND text <> ''), '') || ' '" +
        " || coalesce((SELECT group_concat(trim(coalesce(title,'') || ' ' || coalesce(text,'') || ' ' || coalesce(url,'')), ' ')" +
        " FROM scrapbook_card WHERE item_id = " + itemId + "), '') || ' '" +
        " || coalesce((SELECT group_concat(text, ' ') FROM form_value WHERE item_id = " + itemId + " AND text IS NOT NULL AND text <> ''), ''))";

    /// <summary>
    /// Each trigger recomputes aux_text for the item the changed child row belongs to. It uses
    /// new.item_id after insert or update and old.item_id after delete. That UPDATE on item then
    /// fires item_au, so a change to any annotation, card or form value reaches the FTS index.
    /// </summary>
    private static string ChildAuxTriggers => @"CREATE TRIGGER IF NOT EXISTS ann_ai AFTER INSERT ON pdf_annotation BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("new.item_id") + @" WHERE id = new.item_id;
END;
CREATE TRIGGER IF NOT EXISTS ann_au AFTER UPDATE ON pdf_annotation BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("new.item_id") + @" WHERE id = new.item_id;
END;
CREATE TRIGGER IF NOT EXISTS ann_ad AFTER DELETE ON pdf_annotation BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("old.item_id") + @" WHERE id = old.item_id;
END;

CREATE TRIGGER IF NOT EXISTS card_ai AFTER INSERT ON scrapbook_card BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("new.item_id") + @" WHERE id = new.item_id;
END;
CREATE TRIGGER IF NOT EXISTS card_au AFTER UPDATE ON scrapbook_card BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("new.item_id") + @" WHERE id = new.item_id;
END;
CREATE TRIGGER IF NOT EXISTS card_ad AFTER DELETE ON scrapbook_card BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("old.item_id") + @" WHERE id = old.item_id;
END;

CREATE TRIGGER IF NOT EXISTS fval_ai AFTER INSERT ON form_value BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("new.item_id") + @" WHERE id = new.item_id;
END;
CREATE TRIGGER IF NOT EXISTS fval_au AFTER UPDATE ON form_value BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("new.item_id") + @" WHERE id = new.item_id;
END;
CREATE TRIGGER IF NOT EXISTS fval_ad AFTER DELETE ON form_value BEGIN
    UPDATE item SET aux_text = " + AuxRecompute("old.item_id") + @" WHERE id = old.item_id;
END;";

    /// <summary>
    /// Creates the FTS5 <c>item_fts</c> table and its triggers. An <c>item_fts</c> created before
    /// the <c>aux_text</c> column existed (added later via <see cref="EnsureColumn"/>) is dropped
    /// together with its triggers. Whenever the index is missing or was dropped, <c>aux_text</c>
    /// is backfilled for every item, the index and its triggers are created and the index is
    /// rebuilt. The child-table triggers from <see cref="ChildAuxTriggers"/>, which keep
    /// <c>aux_text</c> current as annotations, cards and form values change, are applied every time.
    /// </summary>
    private static void EnsureSearchSchema(SqliteConnection conn)
    {
        // Holds the CREATE statement that SQLite stored for item_fts, or null when the index does
        // not exist yet.
        string? existingSql;
        using (var check = conn.CreateCommand())
        {
            // sqlite_master keeps the original CREATE text of every table, which is how the
            // index's current column list can be inspected.
            check.CommandText = "SELECT sql FROM sqlite_master WHERE name = 'item_fts';";
            var raw = check.ExecuteScalar();
            existingSql = raw is null or DBNull ? null : (string)raw;
        }

        bool existed = existingSql != null;
        // A plain substring check on that CREATE text: an index created with the aux_text column
        // counts as current, anything else as an older shape.
        var currentlyHasAux = existingSql != null && existingSql.Contains("aux_text");

        // An item_fts in an older shape is dropped and rebuilt below. FTS5 virtual tables can't
        // be ALTERed in place, and item_fts is a derived index, so dropping/recreating it is safe.
        if (existed && !currentlyHasAux)
            Exec(conn, "DROP TRIGGER IF EXISTS item_ai;DROP TRIGGER IF EXISTS item_ad;DROP TRIGGER IF EXISTS item_au;DROP TABLE item_fts;");

        // Backfill aux_text, then create the index and its triggers and rebuild it from the item table.
        if (!currentlyHasAux)
        {
            // Backfills every item in one statement. Example: an item with annotation texts
            // "alpha" and "beta" and one card titled "T" with no text and url "u" gets "alpha beta
            // T  u". An item with no child rows gets an empty string, not NULL. This runs before
            // the item triggers exist, so the backfill does not touch the index row by row.
            Exec(conn, "UPDATE item SET aux_text = " + AuxRecompute("item.id") + ";");
            // With content = 'item' the index keeps only its own token data and reads column
            // values from the item row whose id equals the FTS rowid.
            Exec(conn, "CREATE VIRTUAL TABLE item_fts USING fts5 (title, notes, content_text, aux_text, content = 'item', content_rowid = 'id');");
            // These triggers have no IF NOT EXISTS, and this branch only runs when item_fts and
            // its triggers were just dropped or never existed.
            Exec(conn, ItemFtsTriggers);
            // 'rebuild' repopulates the whole index from the item table. It comes after the
            // backfill so aux_text is already filled in when it is indexed.
            Exec(conn, "INSERT INTO item_fts(item_fts) VALUES('rebuild');");
        }

        // The child-table triggers use IF NOT EXISTS, so applying them on every start is harmless.
        Exec(conn, ChildAuxTriggers);
    }

    /// <summary>
    /// Runs one SQL batch, which may hold several statements, and discards any result rows.
    /// </summary>
    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
