/*
 * Exercises the DatabasablesListManager and its TestItem type against a real SQLite file made
 * fresh for each test. The constructor creates the table by hand, so the tests can check with raw
 * SQL what Save, Delete and the loaders wrote or read. Items are made with CreateNewItem and
 * saved, and a second manager on the same connection then reloads them from the table. The other
 * tests cover the transaction hand-off, list and combo box filling, image and enum storage,
 * FieldInfo's SQL text and the .NET-to-column type mapping.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Renrorel.Framework.Data;
using Renrorel.Framework.Data.Automatic;
using Xunit;

namespace Readers.Tests
{
    /// <summary>
    /// Values are stored by their number, so Blue is written as 2, which the image test reads back
    /// from ItemColour.
    /// </summary>
    public enum ItemColour { Red, Green, Blue }

    /// <summary>
    /// The table made in the test constructor, tblItems with ItemID, ItemName, ItemColour and
    /// ItemPicture, is the one the tests query with raw SQL after saving items of this type.
    /// </summary>
    [Databasable("Item", "Items")]
    public class TestItem : Databasable
    {
        [DatabaseFieldProperty("Name", FieldType.TEXT)]
        public string Name { get; set; }

        [DatabaseFieldProperty("Colour", FieldType.INTEGER)]
        public ItemColour Colour { get; set; }

        /// <summary>
        /// Declared as TEXT, and the image test shows the bitmap ends up as Base64 text in this
        /// column and comes back as a Bitmap on load.
        /// </summary>
        [DatabaseFieldProperty("Picture", FieldType.TEXT)]
        public Image Picture { get; set; }

        /// <summary>
        /// An ordinal, case-sensitive substring test on Name, so the filter "p" keeps pear, plum,
        /// apple and peach because each contains a lowercase p.
        /// </summary>
        public override bool MatchSearch(string text, params object[] parameters)
        {
            return Name.Contains(text);
        }

        /// <summary>
        /// An ordinal comparison of names, which gives the list box order apple, peach, pear, plum.
        /// </summary>
        public override int Compare(Databasable other)
        {
            return string.CompareOrdinal(Name, ((TestItem)other).Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class RenrorelFrameworkDataTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test class instance, and xUnit builds one instance per test, so no test
        /// sees another's rows.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "renrorel-" + Guid.NewGuid().ToString("N") + ".sqlite");
        readonly SQLiteConnection connection;
        readonly DatabasablesListManager<TestItem> manager;

        public RenrorelFrameworkDataTests()
        {
            connection = ConnectionCreator.CreateSQLite3Connection(file, "", "");
            connection.Open();
            // AUTOINCREMENT starts at 1 on this new table, so the tests can rely on the first
            // saved item getting ID 1 and the second ID 2.
            Execute("CREATE TABLE tblItems (ItemID INTEGER PRIMARY KEY AUTOINCREMENT, ItemName TEXT, ItemColour INTEGER, ItemPicture TEXT)");
            manager = new DatabasablesListManager<TestItem>(connection);
        }

        public void Dispose()
        {
            // Closed first so the file is no longer held open by the connection when it is
            // deleted.
            connection.Close();
            File.Delete(file);
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row. SQLite integers come back as
        /// long, which is why the asserts compare with 2L and 1L.
        /// </summary>
        object Execute(string sql)
        {
            return new SQLiteCommand(sql, connection).ExecuteScalar();
        }

        TestItem Add(string name)
        {
            TestItem item = manager.CreateNewItem();
            item.Name = name;
            item.Save();
            return item;
        }

        [Fact]
        public void SaveInsertsANewItemThenUpdatesItsRow()
        {
            Add("first");
            TestItem item = Add("second");
            // The second insert into a new table, so its ID is 2, and Save has cleared IsNew and
            // added the item to manager.Items.
            Assert.Equal(2L, item.ID);
            Assert.False(item.IsNew);
            Assert.Contains(item, manager.Items);
            Assert.Equal("second", Execute("SELECT ItemName FROM tblItems WHERE ItemID=2"));

            item.Name = "renamed";
            item.Save();
            // The count stays at 2, showing that a second Save on an item that is no longer new
            // updates row 2 in place and leaves row 1 alone.
            Assert.Equal(2L, Execute("SELECT COUNT(*) FROM tblItems"));
            Assert.Equal("renamed", Execute("SELECT ItemName FROM tblItems WHERE ItemID=2"));
            Assert.Equal("first", Execute("SELECT ItemName FROM tblItems WHERE ItemID=1"));
        }

        [Fact]
        public void DeleteRemovesTheRowAndTheManagerDropsTheItem()
        {
            TestItem keep = Add("keep");
            TestItem gone = Add("gone");
            // After Delete the row is gone, the manager's Items no longer holds the item and the
            // item's Manager is set to null.
            gone.Delete();
            Assert.Equal(1L, Execute("SELECT COUNT(*) FROM tblItems"));
            Assert.Equal(new[] { keep }, manager.Items);
            Assert.Null(gone.Manager);
        }

        [Fact]
        public void LoadItemsTakesConditionAndLimitAndFindsByID()
        {
            foreach (string name in new[] { "apple", "banana", "avocado" })
                Add(name);
            DatabasablesListManager<TestItem> other = new DatabasablesListManager<TestItem>(connection);
            // A second manager reads the table rather than sharing the first manager's list, so it
            // sees all three rows.
            Assert.Equal(3, other.LoadItemsFromDataBase().Length);
            // The condition is a raw SQL WHERE fragment over the column names, so LIKE 'a%' picks
            // apple and avocado.
            Assert.Equal(new[] { "apple", "avocado" }, Array.ConvertAll(other.LoadItemsFromDataBase("ItemName LIKE 'a%'"), i => i.Name));
            // An empty condition with a limit of 2 gives the first two rows in insertion order.
            Assert.Equal(new[] { "apple", "banana" }, Array.ConvertAll(other.LoadItemsFromDataBase("", 2), i => i.Name));
            TestItem banana = other.GetItemByID(2);
            Assert.Equal("banana", banana.Name);
            Assert.Same(other, banana.Manager);
            Assert.False(banana.IsNew);
            // Row 3 exists in the table, yet the lookup returns null. The last load on this
            // manager had a limit of 2, so GetItemByID does not just query the table.
            Assert.Null(other.GetItemByID(3));
            Assert.True(other.UpdateItem(banana));
            // A bad column in the condition reaches the caller as the SQLiteException raised by
            // SQLite.
            Assert.Throws<SQLiteException>(() => other.LoadItemsFromDataBase("NoSuchColumn = 1"));
        }

        [Fact]
        public void SaveAndLoadWorkInsideATransaction()
        {
            SQLiteTransaction transaction = connection.BeginTransaction();
            // Both the manager and the item get the transaction, the manager for loading and the
            // item for its own Save.
            manager.DBTransaction = transaction;
            TestItem item = manager.CreateNewItem();
            item.DBTransaction = transaction;
            item.Name = "pending";
            item.Save();
            Assert.Equal("pending", manager.LoadItemsFromDataBase()[0].Name);
            // After the rollback the transaction is cleared from the manager, and the next load
            // finds no rows, so the insert was only ever part of the transaction.
            transaction.Rollback();
            manager.DBTransaction = null;
            Assert.Empty(manager.LoadItemsFromDataBase());
        }

        [Fact]
        public void FillListBoxAndComboBoxShowMatchesInOrderAndKeepTheSelection()
        {
            foreach (string name in new[] { "pear", "plum", "apple", "peach" })
                Add(name);
            ListBox list = new ListBox();
            manager.FillListBox(list, "p");
            Assert.Equal("apple peach pear plum", string.Join(" ", list.Items.Cast<object>()));
            // For the selection to come back as pear, Items[2] must be pear, so by now Items is in
            // Compare order (apple, peach, pear, plum) and not in insertion order.
            list.SelectedItem = manager.Items[2];
            // Refilling with "pe" leaves peach and pear, and the earlier selection is selected
            // again in the new list.
            manager.FillListBox(list, "pe");
            Assert.Equal(2, list.Items.Count);
            Assert.Equal("pear", list.SelectedItem.ToString());

            ComboBox combo = new ComboBox();
            // The filter "l" matches apple and plum, shown in the same sorted order.
            manager.FillComboBox(combo, "l");
            Assert.Equal("apple plum", string.Join(" ", combo.Items.Cast<object>()));
        }

        [Fact]
        public void AnImageIsKeptAsBase64TextAndAnEnumAsItsNumber()
        {
            Bitmap picture = new Bitmap(3, 2);
            picture.SetPixel(1, 1, Color.FromArgb(255, 10, 20, 30));
            TestItem item = manager.CreateNewItem();
            item.Name = "pic";
            item.Colour = ItemColour.Blue;
            item.Picture = picture;
            item.Save();
            Assert.Equal(2L, Execute("SELECT ItemColour FROM tblItems"));
            // FromBase64String throws FormatException on text that isn't Base64, so this line is
            // the assertion that the picture was stored as Base64.
            Convert.FromBase64String((string)Execute("SELECT ItemPicture FROM tblItems"));

            // A fresh manager is used so that the values come from the table and not from the item
            // kept in memory.
            TestItem loaded = new DatabasablesListManager<TestItem>(connection).LoadItemsFromDataBase()[0];
            Assert.Equal(ItemColour.Blue, loaded.Colour);
            Bitmap back = (Bitmap)loaded.Picture;
            Assert.Equal(new Size(3, 2), back.Size);
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), back.GetPixel(1, 1).ToArgb());
        }

        [Fact]
        public void FieldInfoBuildsCreationTextNamesTypesAndKeyOrder()
        {
            FieldInfo id = new FieldInfo("ID", FieldType.INTEGER, 255, true, true);
            FieldInfo name = new FieldInfo("name", FieldType.VARCHAR, 255, false, false, false, null, true, true);
            // From the asserts: the two trailing true arguments give PRIMARY KEY AUTOINCREMENT,
            // and VARCHAR adds its length, as in "(255)".
            Assert.Equal("ID INTEGER PRIMARY KEY AUTOINCREMENT", id.GetCreationString());
            Assert.Equal("name VARCHAR (255) UNIQUE NOT NULL", name.GetCreationString());
            Assert.Equal("name", name.GetFieldName());
            // Surrounding spaces are trimmed, and a name with an inner space or a reserved word
            // such as Select is wrapped in square brackets.
            Assert.Equal("[order date]", new FieldInfo(" order date ").GetFieldName());
            Assert.Equal("[Select]", new FieldInfo("Select").GetFieldName());
            Assert.Equal(DbType.AnsiString, name.GetDbType());
            Assert.Equal(DbType.Int32, new FieldInfo("x", FieldType.BLOB).GetDbType());
            // A key field sorts before a non-key one, while two non-key fields compare equal
            // whatever their names.
            Assert.True(id.CompareTo(name) < 0);
            Assert.True(name.CompareTo(id) > 0);
            Assert.Equal(0, name.CompareTo(new FieldInfo("other")));

            // FieldInfo is concatenated straight into SQL here, so its string form is its creation
            // text. The default "it's" has to survive the embedded quote, and "Order" has to be
            // bracketed.
            Execute("CREATE TABLE tblDefaults (" + new FieldInfo("Note", FieldType.TEXT, 20, false, false, true, "it's") + ", "
                + new FieldInfo("Order", FieldType.INTEGER, 255, false, false, true, 5) + ", Other INTEGER)");
            // Only Other is given, so Note and Order take the defaults set in their creation text,
            // which the next two asserts read back.
            Execute("INSERT INTO tblDefaults (Other) VALUES (1)");
            Assert.Equal("it's", Execute("SELECT Note FROM tblDefaults"));
            Assert.Equal(5L, Execute("SELECT [Order] FROM tblDefaults"));
        }

        [Fact]
        public void ConvertorConnectionsAndSchemaTypes()
        {
            Assert.Equal(ConnectionState.Open, connection.State);
            Assert.Equal(1L, Execute("SELECT COUNT(*) FROM sqlite_master WHERE name='tblItems'"));
            Assert.Equal(FieldType.INTEGER, DatabaseManager.GetCorrespondingType(typeof(int)));
            Assert.Equal(FieldType.TEXT, DatabaseManager.GetCorrespondingType(typeof(string)));
            Assert.Equal(FieldType.DATETIME, DatabaseManager.GetCorrespondingType(typeof(DateTime)));
            Assert.Equal(FieldType.BOOLEAN, DatabaseManager.GetCorrespondingType(typeof(bool)));
            Assert.Equal(FieldType.DOUBLE, DatabaseManager.GetCorrespondingType(typeof(double)));
            Assert.Equal(FieldType.DECIMAL, DatabaseManager.GetCorrespondingType(typeof(decimal)));
            Assert.Equal(FieldType.BLOB, DatabaseManager.GetCorrespondingType(typeof(byte[])));
            // A type with no column mapping gives FieldType.NONE rather than throwing.
            Assert.Equal(FieldType.NONE, DatabaseManager.GetCorrespondingType(typeof(object)));
        }
    }
}
