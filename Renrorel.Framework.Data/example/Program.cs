/*
 * Exercises the Databasable layer against a fresh SQLite file. Contact is the databasable, its
 * table is created by hand, and one DatabasablesListManager saves, updates, deletes and loads
 * contacts, once inside a transaction. It then fills a ListBox and a ComboBox by search text,
 * reads one row's enum and image back, and prints what FieldInfo builds. The console output is the
 * check.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;
using Renrorel.Framework.Data;
using Renrorel.Framework.Data.Automatic;

namespace Renrorel.Framework.Data.Example
{
    /// <summary>
    /// Underlying values are Friend 0, Colleague 1 and Supplier 2, the numbers an INTEGER column
    /// can hold for it; reordering the members would change them.
    /// </summary>
    public enum ContactKind { Friend, Colleague, Supplier }

    /// <summary>
    /// The example's own databasable type, kept in tblContacts.
    /// </summary>
    [Databasable("Contact", "Contacts")]
    public class Contact : Databasable
    {
        [DatabaseFieldProperty("Name", FieldType.TEXT)]
        public string Name { get; set; }

        [DatabaseFieldProperty("Kind", FieldType.INTEGER)]
        public ContactKind Kind { get; set; }

        [DatabaseFieldProperty("Photo", FieldType.TEXT)]
        public Image Photo { get; set; }

        /// <summary>
        /// A case-insensitive substring test on Name; parameters are ignored and Name must not be
        /// null. With Ada L., Grace, Alan and Barbara, "r" matches Grace and Barbara, while "a"
        /// matches all four.
        /// </summary>
        public override bool MatchSearch(string text, params object[] parameters)
        {
            return Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses ordinal order, so upper case sorts before lower case and "Ada L." comes before
        /// "Alan" ('d' &lt; 'l'); other must be a Contact or the cast throws.
        /// </summary>
        public override int Compare(Databasable other)
        {
            return string.Compare(Name, ((Contact)other).Name, StringComparison.Ordinal);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            // The file is deleted first so every run starts from an empty database; File.Delete
            // does nothing when the file is missing.
            string file = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "renrorel-example.sqlite");
            File.Delete(file);
            SQLiteConnection connection = ConnectionCreator.CreateSQLite3Connection(file, "", "");
            connection.Open();
            // The column names are the attribute's "Contact" followed by each field name, with
            // ContactID as the autoincrementing key.
            new SQLiteCommand("CREATE TABLE tblContacts (ContactID INTEGER PRIMARY KEY AUTOINCREMENT, ContactName TEXT, ContactKind INTEGER, ContactPhoto TEXT)", connection).ExecuteNonQuery();
            DatabasablesListManager<Contact> manager = new DatabasablesListManager<Contact>(connection);

            Console.WriteLine("Save");
            Contact ada = manager.CreateNewItem();
            ada.Name = "Ada";
            ada.Kind = ContactKind.Colleague;
            ada.Photo = new Bitmap(4, 3);
            ada.Save();
            Console.WriteLine(" saved " + ada.Name + " as ID " + ada.ID + ", manager holds " + manager.Items.Count);
            ada.Name = "Ada L.";
            ada.Save();
            foreach (string name in new[] { "Grace", "Alan", "Edsger" })
            {
                Contact c = manager.CreateNewItem();
                c.Name = name;
                c.Save();
            }

            Console.WriteLine("Delete");
            // Index 3 assumes Items holds the contacts in creation order: Ada, Grace, Alan,
            // Edsger.
            Contact edsger = manager.Items[3];
            edsger.Delete();
            Console.WriteLine(" deleted " + edsger.Name + ", manager holds " + manager.Items.Count);

            Console.WriteLine("Load");
            // The cast picks string.Join's object[] overload, so each contact prints through
            // ToString, which gives its Name.
            Console.WriteLine(" all: " + string.Join(", ", (object[])manager.LoadItemsFromDataBase()));
            // The condition is raw SQL for the WHERE part. SQLite's LIKE ignores ASCII case, so at
            // this point it gives Ada L. and Alan.
            Console.WriteLine(" condition ContactName LIKE 'A%': " + string.Join(", ", (object[])manager.LoadItemsFromDataBase("ContactName LIKE 'A%'")));
            Console.WriteLine(" limit 2: " + string.Join(", ", (object[])manager.LoadItemsFromDataBase("", 2)));
            manager.LoadItemsFromDataBase();
            Console.WriteLine(" GetItemByID(" + ada.ID + "): " + manager.GetItemByID((int)ada.ID) + ", UpdateItem: " + manager.UpdateItem(manager.Items[0]));
            // The manager and the new item both get the transaction before Save, so the load
            // inside it already sees Barbara; the manager's transaction is set back to null once
            // committed.
            SQLiteTransaction transaction = connection.BeginTransaction();
            manager.DBTransaction = transaction;
            Contact barbara = manager.CreateNewItem();
            barbara.DBTransaction = transaction;
            barbara.Name = "Barbara";
            barbara.Save();
            Console.WriteLine(" inside a transaction: " + string.Join(", ", (object[])manager.LoadItemsFromDataBase()));
            transaction.Commit();
            manager.DBTransaction = null;

            Console.WriteLine("FillListBox (\"a\", Grace selected, then \"r\") and FillComboBox (\"a\")");
            ListBox list = new ListBox();
            manager.FillListBox(list, "a");
            list.SelectedItem = manager.Items.Find(c => c.Name == "Grace");
            manager.FillListBox(list, "r");
            Console.Write(" list:");
            foreach (object o in list.Items) Console.Write(" " + o);
            Console.WriteLine(", selected " + list.SelectedItem);
            ComboBox combo = new ComboBox();
            manager.FillComboBox(combo, "a");
            Console.Write(" combo:");
            foreach (object o in combo.Items) Console.Write(" " + o);
            Console.WriteLine();

            Console.WriteLine("Image and enum read back");
            Contact loaded = manager.LoadItemsFromDataBase("ContactID=" + ada.ID)[0];
            Console.WriteLine(" " + loaded.Name + ": kind " + loaded.Kind + ", photo " + loaded.Photo.Width + "x" + loaded.Photo.Height);

            Console.WriteLine("FieldInfo");
            FieldInfo id = new FieldInfo("ID", FieldType.INTEGER, 255, true, true);
            FieldInfo order = new FieldInfo("order", FieldType.VARCHAR, 40, false, false, false, null, true);
            Console.WriteLine(" " + id.GetCreationString() + " / " + order.GetCreationString());
            // "order" is a SQLite keyword (it is in DatabaseManager.Keywords) and "order date"
            // holds a space; neither can stand bare as a column name in SQL.
            Console.WriteLine(" " + order.GetFieldName() + " " + new FieldInfo("order date").GetFieldName() + " " + order.GetDbType() + ", key first: " + (id.CompareTo(order) < 0));
            connection.Close();
        }
    }
}
