/*
 * Maps a subclass's attributed properties to a SQLite table row and back. The constructor reads
 * the class-level DatabasableAttribute names and builds one FieldWithValue entry for each property
 * that carries a DatabaseFieldPropertyAttribute. Save copies property values into those entries,
 * then builds an INSERT or UPDATE. The table name is "tbl" plus MultipleName, and each column name
 * is BasicName prefixed to the field name. Loading runs the other way: LoadValuesFromDataRow fills
 * the entries from a row's prefixed columns, then LoadValuesFromFields converts them into
 * properties and calls OnLoad. Save and Delete update the Manager through reflected AddItem and
 * RemoveItem calls and fire virtual hooks for subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.SQLite;
using System.Reflection;

using Renrorel.Framework.Drawing.Graphing;

namespace Renrorel.Framework.Data.Automatic
{
    /// <summary>
    /// a class that describes the class to be read and loaded automatically
    /// </summary>
    [Databasable("Noname", "Noname")]
    public abstract class Databasable : IComparable<Databasable>
    {
    #region Constructors

         /// <summary>
         /// Each instance builds its field list from its runtime type's attributes and starts
         /// unsaved with ID 0, so its first Save takes the INSERT branch.
         /// </summary>
         public Databasable()
         {
             GetTheBasicAndMultipleName();
             GenerateFields();
             IsNew = true;
             ID = 0;
         }

    #endregion

        #region Fields
        /// <summary>
        /// Holds one entry for each mapped property, in the order GetProperties returned them. Save
        /// walks this one list for the column names, the value placeholders and the parameters, so
        /// all three stay in the same order.
        /// </summary>
        private List<FieldWithValue> valuedFields = new List<FieldWithValue>();

        private String _BasicName;
        private String _MultipleName;
        private Boolean _IsNew;
        private System.Data.SQLite.SQLiteConnection _Connection;
        private System.Data.SQLite.SQLiteTransaction _Transaction;

        private Int64 _ID;
        /// <summary>
        /// Lets LoadValuesFromDataRow call GenerateFields again after the constructor without
        /// adding a second entry for each property.
        /// </summary>
        private bool fieldsGenerated = false;

        private IDatabasablesListManager _Manager;

    #endregion

    #region Properties

        public String BasicName
        {
            get { return _BasicName; }
            set { _BasicName = value; }
        }
        public String MultipleName
        {
            get { return _MultipleName; }
            set { _MultipleName = value; }
        }
        public Boolean IsNew
        {
            get { return _IsNew; }
            set { _IsNew = value; }
        }
        public System.Data.SQLite.SQLiteConnection DBConnection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }
        /// <summary>
        /// Save attaches this transaction to its INSERT or UPDATE only when it is not null.
        /// </summary>
        public System.Data.SQLite.SQLiteTransaction DBTransaction
        {
            get { return _Transaction; }
            set { _Transaction = value; }
        }

        /// <summary>
        /// unique ID of an item (Key Primary In the database)
        /// </summary>
        [DatabaseFieldProperty("ID", FieldType.INTEGER, 255, true, true, false, null, false, false)]
        public Int64 ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        /// <summary>
        /// Save and Delete look up AddItem and RemoveItem by name on this object's runtime type and
        /// call them by reflection.
        /// </summary>
        public IDatabasablesListManager Manager
        {
            get { return _Manager; }
            set { _Manager = value; }
        }

        /// <summary>
        /// GetCustomAttributes(true) includes inherited attributes, so a subclass without its own
        /// DatabasableAttribute gets the names declared on Databasable. The loop stops at the first
        /// DatabasableAttribute it finds.
        /// </summary>
        private void GetTheBasicAndMultipleName()
        {
            object[] attributes = this.GetType().GetCustomAttributes(true);
            foreach (Attribute attribute in attributes)
            {
                DatabasableAttribute desc = attribute as DatabasableAttribute;

                if (desc != null)
                {
                    BasicName     = desc.BasicName;
                    MultipleName  = desc.MultipleName;
                    break;
                }
            }
        }

        /// <summary>
        /// Only the first DatabaseFieldPropertyAttribute on a property is used, because the inner
        /// loop breaks after it. Each entry starts with a null Value.
        /// </summary>
        public void GenerateFields()
        {
            if (fieldsGenerated) return;
            // GetProperties returns public instance properties, including the inherited ID, so ID
            // also gets an entry.
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                object[] attributes = property.GetCustomAttributes(true);
                if (attributes.Count() > 0)
                {
                    foreach (object customAttribute in attributes)
                    {
                        DatabaseFieldPropertyAttribute attribute = customAttribute as DatabaseFieldPropertyAttribute;
                        if (attribute != null)
                        {
                            FieldInfo info = attribute.FieldInfo;
                            string theName = info.FieldName.ToUpper().Trim();
                            try
                            {
                                FieldWithValue fieldV = new FieldWithValue();
                                fieldV.FieldInfo = attribute.FieldInfo;
                                fieldV.Value = null;
                                valuedFields.Add(fieldV);
                            }
                            catch { }
                            break;
                        }
                    }
                }
            }
            fieldsGenerated = true;
        }
        /// <summary>
        /// Returns the field with the specified name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public FieldWithValue GetFieldByName(String name)
        {
            // Compares the stored names upper-cased but not trimmed. For example, "name" finds a
            // field declared as "Name". Returns null when no entry matches.
            foreach (FieldWithValue fieldV in valuedFields)
            {
                if (fieldV.FieldInfo.FieldName.ToUpper() == name.ToUpper())
                    return fieldV;
            }
            return null;
        }
        /// <summary>
        /// Copies each mapped property's current value into the entry with the same name, after
        /// trimming and upper-casing both names.
        /// </summary>
        public void SetValuesToFields()
        {
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                object[] attributes = property.GetCustomAttributes(true);
                if (attributes.Count() > 0)
                {
                    foreach (object customAttribute in attributes)
                    {
                        DatabaseFieldPropertyAttribute attribute = customAttribute as DatabaseFieldPropertyAttribute;

                        if (attribute != null)
                        {
                            FieldInfo info = attribute.FieldInfo;
                            String theName = info.FieldName.ToUpper().Trim();
                            
                            foreach (FieldWithValue fieldV in valuedFields)
                            {
                                if (fieldV.FieldInfo.FieldName.Trim().ToUpper() == theName)
                                {
                                    object obj = property.GetValue(this, null);
                                    // An Image value is stored as a Base64 string, and a null
                                    // image stays null.
                                    if (property.PropertyType.Name == "Image" && obj != null)
                                    {
                                        obj = ImageUtilities.ImageToBase64(obj as System.Drawing.Image);
                                    }
                                    fieldV.Value = obj;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies the values of the fields into the properties
        /// </summary>
        public void LoadValuesFromFields()
        {
            // Copies each entry's value back into its property, converting it to the property's
            // type.
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                object[] attributes = property.GetCustomAttributes(true);
                if (attributes.Count() > 0)
                {
                    foreach (object customAttribute in attributes)
                    {
                        DatabaseFieldPropertyAttribute attribute = customAttribute as DatabaseFieldPropertyAttribute;
                        if (attribute != null)
                        {
                            FieldInfo info = attribute.FieldInfo;
                            String theName = info.FieldName.ToUpper().Trim();
                            foreach (FieldWithValue fieldV in valuedFields)
                            {
                                if (fieldV.FieldInfo.FieldName.Trim().ToUpper() == theName)
                                {
                                    // A null entry leaves its property unchanged, so a field that
                                    // was never filled keeps the property's current value. DBNull,
                                    // which a DataRow gives for SQL NULL, is also skipped for
                                    // ordinary types. Convert.ChangeType turns, for example, a
                                    // SQLite Int64 into an Int32 property.
                                    if (fieldV.Value != null)
                                    {
                                        // Enums are stored as integers: a stored 2 passes through
                                        // Convert.ToInt32 and Enum.ToObject and becomes the member
                                        // whose value is 2.
                                        if (property.PropertyType.IsEnum)
                                        {
                                            property.SetValue(this, Enum.ToObject(property.PropertyType, Convert.ToInt32(fieldV.Value)), null);
                                        }
                                        else if (property.PropertyType.Name == "Image")
                                        {
                                            // An empty string also leaves the image property
                                            // unchanged.
                                            if (fieldV.Value != null && fieldV.Value.ToString() != "")
                                            property.SetValue(this, ImageUtilities.ImageFromBase64(fieldV.Value.ToString()), null);
                                        }
                                        else if (fieldV.Value != DBNull.Value)
                                            property.SetValue(this, Convert.ChangeType(fieldV.Value, property.PropertyType), null);
                                    }
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            // OnLoad runs after every property has been assigned, so an override sees the loaded
            // values.
            OnLoad();
        }
        /// <summary>
        /// Reads each column named BasicName plus the field name. With BasicName "Item" and field
        /// "Name", for example, it reads column "ItemName", the same name Save writes.
        /// </summary>
        public void LoadValuesFromDataRow(System.Data.DataRow r)
        {
            // Makes sure the field entries exist; after the constructor's call the flag turns this
            // into a no-op.
            GenerateFields();
            PropertyInfo[] properties = GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                object[] attributes = property.GetCustomAttributes(true);
                if (attributes.Count() > 0)
                {
                    foreach (object customAttribute in attributes)
                    {
                        DatabaseFieldPropertyAttribute attribute = customAttribute as DatabaseFieldPropertyAttribute;
                        if (attribute != null)
                        {
                            FieldInfo info = attribute.FieldInfo;

                            try
                            {
                                // A missing column, or a name with no entry (null from
                                // GetFieldByName), throws here, and the exception is swallowed, so
                                // that field keeps its previous value.
                                this.GetFieldByName(info.FieldName).Value = r[this.BasicName + info.FieldName];
                            }catch
                            {
                            }
                            break;
                        }
                    }
                }
            }
            // Converting the entries into properties and calling the OnLoad hook both happen here.
            this.LoadValuesFromFields();
        }
        /// <summary>
        /// Hook for subclasses, called at the end of every LoadValuesFromFields.
        /// </summary>
        public virtual void OnLoad()
        {

        }

    #endregion

    #region Database Methods

        /// <summary>
        /// Saves the object to the database
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            // Refreshes the entries from the properties first, so the parameters carry the current
            // state.
            this.SetValuesToFields();
            string query = "";
            bool wasNew = false;
            if (IsNew) //insert
            {
                // With BasicName "Item", MultipleName "Items" and fields ID, Name and Age, this
                // produces "INSERT INTO tblItems (ItemName,ItemAge) values(@ItemName,@ItemAge)".
                // The field named id, compared case-insensitively, is left out, and its value is
                // read back after the insert.
                query = "INSERT INTO tbl" + MultipleName + " (";
                foreach (FieldWithValue fieldV in valuedFields)
                {
                    if (fieldV.FieldInfo.FieldName.ToLower() == "id")
                    { }
                    else
                    query += BasicName +  fieldV.FieldInfo.FieldName + ",";
                }
                // Removes the trailing comma left by the loop.
                query = query.Remove(query.Length - 1, 1);
                query += ") values(";
                foreach (FieldWithValue fieldV in valuedFields)
                {
                    if (fieldV.FieldInfo.FieldName.ToLower() == "id")
                    { }
                    else
                        query += "@" + BasicName + fieldV.FieldInfo.FieldName + ",";
                }
                query = query.Remove(query.Length - 1, 1);
                query += ")";
                wasNew = true;
            }
            else
            {
                // Sets every column except ID and targets the row whose key column matches; for
                // example, ID 5 gives "WHERE ItemID=5".
                query = "UPDATE tbl" + MultipleName + " SET ";
                foreach (FieldWithValue fieldV in valuedFields)
                {
                    if (fieldV.FieldInfo.FieldName.ToLower() == "id")
                    { }
                    else
                        query += BasicName + fieldV.FieldInfo.FieldName + "=@" + BasicName + fieldV.FieldInfo.FieldName + ",";
                }
                query = query.Remove(query.Length - 1, 1);
                query += " WHERE " + BasicName + "ID=" + ID.ToString();
            }

            System.Data.SQLite.SQLiteCommand CMD = new System.Data.SQLite.SQLiteCommand(query, this.DBConnection);
            try
            {
                // Parameter names follow the same @BasicName+FieldName pattern as the query text,
                // and each DbType comes from the entry's FieldInfo.
                foreach (FieldWithValue fieldV in valuedFields)
                {
                    if (fieldV.FieldInfo.FieldName.ToLower() == "id")
                    { }
                    else
                    CMD.Parameters.Add("@" + BasicName + fieldV.FieldInfo.FieldName, fieldV.FieldInfo.GetDbType()).Value = fieldV.Value;
                }
                if (this.DBTransaction != null)
                    CMD.Transaction = this.DBTransaction;
                CMD.ExecuteNonQuery();

                // After an insert, last_insert_rowid gives the new rowid, and the key column is
                // then read for that rowid and stored as ID. A DBNull result leaves ID unchanged;
                // the cast expects the column to come back as Int64.
                if (wasNew)
                {
                    CMD.Dispose();
                    CMD = DBConnection.CreateCommand();
                    CMD.CommandText = "SELECT last_insert_rowid() FROM tbl" + MultipleName;
                    Object o = CMD.ExecuteScalar();
                    CMD.CommandText = "SELECT " + BasicName + "ID FROM tbl" + MultipleName + " WHERE rowid=" + o.ToString();
                    o = CMD.ExecuteScalar();
                    Type t = o.GetType();
                    if (o != DBNull.Value)
                        ID = (Int64)o;

                    Console.Write(t.ToString());
                    // GetMethod finds only public methods, so the manager's AddItem must be
                    // public. The list manager's AddItem returns early if the item is already
                    // listed.
                    if (Manager != null)
                    {
                        System.Reflection.MethodInfo add = Manager.GetType().GetMethod("AddItem");
                        add.Invoke(Manager, new object[] { this });
                    }

                    // IsNew is cleared only after an insert has succeeded, so the next Save takes
                    // the UPDATE branch.
                    IsNew = false;
                }
            }
            finally
            {
                CMD.Dispose();
            }
            // OnInsertion runs only after an insert, and OnSave runs after every Save. Both run
            // after the command has been disposed. An exception from the database skips both
            // hooks.
            if(wasNew)
            OnInsertion();
            this.OnSave();
            return true;
        }
        /// <summary>
        /// when the item is very new to the database
        /// </summary>
        public virtual void OnInsertion()
        {
        }
        /// <summary>
        /// when the item is updated to the database
        /// </summary>
        public virtual void OnSave()
        {
        }
        /// <summary>
        /// when the item is about to be deleted from the database
        /// </summary>
        public virtual void BeforeDelete()
        {
            
        }
        /// <summary>
        /// Deletes the item from the database
        /// </summary>
        /// <returns></returns>
        public bool Delete()
        {
            // BeforeDelete runs before the row is removed by its key column. The item is then
            // removed from Manager by reflection, and AfterDelete runs last.
            this.BeforeDelete();
            System.Data.SQLite.SQLiteCommand CMD = new System.Data.SQLite.SQLiteCommand("DELETE FROM tbl"+ MultipleName +" WHERE " + BasicName + "ID=" + ID.ToString(), DBConnection);
            CMD.ExecuteNonQuery();
            CMD.Dispose();
            if (Manager != null)
            {
               System.Reflection.MethodInfo remove = Manager.GetType().GetMethod("RemoveItem");
               remove.Invoke(Manager, new object[] { this });
            }
            AfterDelete();
            return true;

        }
        /// <summary>
        /// when the item is deleted from the database
        /// </summary>
        public virtual void AfterDelete()
        {

        }

    #endregion
        

    #region Search Related

        /// <summary>
        /// helps to know if this item math or not the search text and or filter
        /// </summary>
        /// <param name="text">text that describes the item (normally search text)</param>
        /// <param name="parameters">additional search parameters</param>
        /// <returns></returns>
        public virtual bool MatchSearch(string text, params object[] parameters)
        {
            // Returning true means every item passes the list manager's filter unless a subclass
            // overrides this.
            return true;
        }

    #endregion

        #region Compare
        /// <summary>
        /// This method need to be overriden in order to run the compareto function
        /// correctly
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public virtual int Compare(Databasable other)
        {
            // By default every item compares as equal, so sorting gives no meaningful order until
            // a subclass overrides this.
            return 0;
        }

    #endregion

        /// <summary>
        /// The list manager's UpdateItem returns this value.
        /// </summary>
        public virtual bool Update()
        {
            return true;
        }
        public int CompareTo(Databasable other)
        {
            // Delegates to Compare, so List.Sort in the list manager uses the subclass's override.
            return Compare(other);
        }
    }
}
