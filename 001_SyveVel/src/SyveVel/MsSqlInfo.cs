/*
 * Plain data holders describing a SQL Server instance: every text field starts empty rather than
 * null, database files are kept in a sorted map, and database names go in a separate map.
 */
using System.Collections.Generic;
using System.Management;
using Utility;

namespace SyveVel
{
    public class MsSqlInfo
    {
        public string name = "";
        public string edition = "";
        public string edition_type = "";
        public string version = "";
        public string patch_level = "";
        public string service_pack = "";
        public string sql_bin_root = "";
        public string instance_name = "";
        public string database_info = "";
        public string feature_list = "";
        public string license_info = "";
        public string product_info = "";
        public string data_path = "";
        public string errorlog_file = "";
        public string cluster_state = "";
        public string cluster_name = "";
        public string owner_host = "";
        public string active_or_passive = "";
        public string hadr_enabled = "";
        public string filestream_enable_level = "";
        public string is_fulltext_installed = "";
        public string is_polybase_installed = "";
        public string collation_content = "";
        public string other_info = "";
        /// <summary>
        /// A SortedDictionary enumerates files in key order under the default string comparer.
        /// </summary>
        public SortedDictionary<string, DbFileInfo> dbFileInfoDic = new SortedDictionary<string, DbFileInfo>(); //key: full file name
        public Dictionary<string, string> dbNameNotFoundDic = new Dictionary<string, string>(); //key: dbname
    }

    public class DbFileInfo
    {
        /// <summary>
        /// A long holds file sizes beyond the 2 GB range of int.
        /// </summary>
        public long fileSizeInBytes = 0;
        public string fullFileName = "";
        public string dbName = "";
    }
}
