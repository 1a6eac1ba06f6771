using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Reflection;

using System.Windows.Forms;

namespace Renrorel.Framework.Data.Automatic
{
    /// <summary>
    /// Manages the connection of a type
    /// </summary>
    public class DatabasablesListManager<D> : IDatabasablesListManager where D : Databasable
    {
         //D is any databasable

    #region Fields

        private Int32 _UserID;
        private Type _Databasable;
        private String _Basicname;
        private String _MultipleName;
        private List<D> _Items = new List<D>();
        System.Data.SQLite.SQLiteConnection _Connection;
        private System.Data.SQLite.SQLiteTransaction _Transaction;
    #endregion

    #region Constructors

        public DatabasablesListManager(System.Data.SQLite.SQLiteConnection connection)
        {
            DatabasableType = typeof(D);
            DBConnection = connection;
            GetTheBasicAndMultipleName();
            UserID = 0;
        }

    #endregion


    #region Properties

        public Int32 UserID
        {
            get { return _UserID; }
            set { _UserID = value; }
        }
        public List<D> Items
        {
            get { return _Items; }
        }
        public Type DatabasableType
        {
            get { return _Databasable; }
            set { _Databasable = value; }
        }
        public String BasicName
        {
            get { return _Basicname; }
            set { _Basicname = value; }
        }
        public String MultipleName
        {
            get { return _MultipleName; }
            set { _MultipleName = value; }
        }
        public System.Data.SQLite.SQLiteConnection DBConnection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }
        private void GetTheBasicAndMultipleName()
        {
            object[] attributes = DatabasableType.GetCustomAttributes(true);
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
    #endregion

    #region Items Managment

        public void AddItem(D item)
        {
            if (_Items.Contains(item)) return;
            _Items.Add(item);
            if (item.Manager != this) item.Manager = this;

            AddAndUpdate(item);
        }
        public void RemoveItem(D item)
        {
            if (!_Items.Contains(item)) return;
            _Items.Remove(item);
            if (item.Manager == this) item.Manager = null;
            
            RemoveAndUpdate(item);
        }
        public void AddAndUpdate(D item)
        {
        }
        public bool UpdateItem(D item)
        {
            return item.Update();
        }
        public void RemoveAndUpdate(D item)
        {
        }
    #endregion

    #region I.O.

        /// <summary>
        /// Loads the items stored in the database
        /// </summary>
        /// <param name="condition">Sql condition (without the WHERE)</param>
        /// <param name="limit">maximum count of items to load</param>
        /// <returns></returns>
        public D[] LoadItemsFromDataBase(string condition = "", int limit = 0)
        {
            Items.Clear();
            string ws = (condition == "") ? "" : (" WHERE " + condition);
            string ls = (limit != 0) ? (" LIMIT " + limit.ToString()) : "";
            System.Data.SQLite.SQLiteDataAdapter dbda = new System.Data.SQLite.SQLiteDataAdapter("SELECT * FROM tbl" + MultipleName + ws + ls, DBConnection);
            DataTable dt = new DataTable();
            if (DBTransaction != null)
                dbda.SelectCommand.Transaction = DBTransaction;
            try
            {
                dbda.Fill(dt);
            }
            finally
            {
                dbda.Dispose();
            }

            foreach (DataRow row in dt.Rows)
            {
                D item = CreateNewItem();
                item.IsNew = false;
                item.LoadValuesFromDataRow(row);
                item.Manager = this;
                Items.Add(item);
            }
            return Items.ToArray();
        }
        public D GetItemByID(int id)
        {
            foreach (D d in Items)
                if (d.ID == id)
                    return d;
            return null;
        }
        /// <summary>
        /// Fills a Listbox with the items according to the textsearch and/or the field search
        /// </summary>
        /// <param name="lst">The target listbox</param>
        /// <param name="text">the text of the searching for</param>
        /// <param name="parameters">additional search parameters passed to each item</param>
        public void FillListBox(ListBox lst, string text = "", params object[] parameters)
        {
            try { Items.Sort(); } catch { }
            object obj = lst.SelectedItem;
            lst.Items.Clear();
            lst.Items.AddRange(GetListAccordingToSearch(text, parameters).ToArray());
            lst.SelectedItem = obj;
        }
        /// <summary>
        /// Fills a ComboBox with the items according to the textsearch and/or the field search
        /// </summary>
        /// <param name="cmb">The target combobox</param>
        /// <param name="text">the text of the searching for</param>
        /// <param name="parameters">additional search parameters passed to each item</param>
        public void FillComboBox(ComboBox cmb, string text = "", params object[] parameters)
        {
            object obj = cmb.SelectedItem;
            cmb.Items.Clear();
            cmb.Items.AddRange(GetListAccordingToSearch(text, parameters).ToArray());
            cmb.SelectedItem = obj;
        }
    #endregion

    #region Filter
        /// <summary>
        /// Returns an array containing the items that suit the text/field filter
        /// </summary>
        /// <param name="text">the text of the searching for</param>
        /// <param name="parameters">additional search parameters passed to each item</param>
        /// <returns></returns>
        internal List<D> GetListAccordingToSearch(string text, params object[] parameters)
        {
            List<D> res = new List<D>();
            foreach (D item in Items)
                if (item.MatchSearch(text, parameters)) res.Add(item);
            return res;
        }


    #endregion
        #region Create Item
        public D CreateNewItem()
        {
            object item = Activator.CreateInstance(DatabasableType);
            (item as D).Manager = this;
            (item as D).DBConnection = DBConnection;
            return (D)item;
        }
    #endregion

        #region Datbase Methods


        public System.Data.SQLite.SQLiteTransaction DBTransaction
        {
            get
            {
                return _Transaction;
            }
            set
            {
                _Transaction = value;
            }
        }
        #endregion
    }
}
