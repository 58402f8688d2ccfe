using System.Windows.Forms;

namespace SorApi
{
    /// <summary>
    /// SorTable类型为Keyed的行表， 可根据SorTable不同位置的集合重复出现多行的数据
    /// </summary>
    public class KeyedRptTable : RptTableBase
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="table">SorApi.SorTable对象</param>
        /// <param name="cols">DataGridView.DataGridViewColumns的集合对象</param>
        public KeyedRptTable(SorTable table, DataGridViewColumnCollection cols) : base(table, cols)
        {
            // The column position is resolved once here, so each GetOrgSorRID call reads the row
            // by index and never searches by name.
            IOrgSorRID_ = table.Fields.NameFieldIndex("OrgSorRID");
        }

        /// <summary>
        /// 获取行表OrgSorRID的值
        /// </summary>
        public string GetOrgSorRID(string[] flds)
        {
            return GetValue(flds, IOrgSorRID_);
        }

        private uint IOrgSorRID_;
    }

    /// <summary>
    /// SorTable类型为DDS的行表， 可根据SorTable不同位置的集合重复出现多行的数据
    /// </summary>
    public class DDSTable : RptTableBase
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="table">SorApi.SorTable对象</param>
        /// <param name="cols">DataGridView.DataGridViewColumns的集合对象</param>
        public DDSTable(SorTable table, DataGridViewColumnCollection cols) : base(table, cols)
        {
            // The count is copied at construction, so FieldsCount does not reflect fields the
            // table gains afterwards.
            FieldsCount_=table.Fields.Count;
        }

        /// <summary>
        /// 获取表中的字段数量
        /// </summary>
        public uint FieldsCount {get {return FieldsCount_;}}
        
        private uint FieldsCount_;
    }
}
