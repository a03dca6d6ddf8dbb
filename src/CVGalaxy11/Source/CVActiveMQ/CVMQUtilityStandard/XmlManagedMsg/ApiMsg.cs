using System.Collections.Generic;

namespace XmlManagedMsg.ApiMsg
{
    /// <summary>
    /// The rows that SQL change tracking reports, by table.
    /// </summary>
    public class ChangeTracking
    {
        public List<ChangeTrackingTableInfo> ctTableList = new List<ChangeTrackingTableInfo>();
    }

    public class ChangeTrackingTableInfo
    {
        public string name;
        /// <summary>
        /// Starts empty, so a table element without ctRowList decodes to an empty list rather than
        /// null, which the tests rely on.
        /// </summary>
        public List<ChangeTrackingRowInfo> ctRowList = new List<ChangeTrackingRowInfo>();
    }

    public class ChangeTrackingRowInfo
    {
        /// <summary>
        /// I, U or D.
        /// </summary>
        public string sysChangeOperation;
        public ChangeTrackingPrimaryKeyInfo primaryKeyInfo;
    }

    public class ChangeTrackingPrimaryKeyInfo
    {
        /// <summary>
        /// The field name is the XML element name, so it must stay APP_Application.
        /// </summary>
        public AppApplicationInfo APP_Application;
    }

    public class AppApplicationInfo
    {
        public int id;
    }
}
