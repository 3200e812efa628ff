using System.Linq;

namespace ElveZo.ElveZoDataTableAdapters {
    /// <summary>
    ///Represents the connection and commands used to retrieve and save data.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.ComponentModel.ToolboxItem(true)]
    [global::System.ComponentModel.DataObjectAttribute(true)]
    [global::System.ComponentModel.DesignerAttribute("Microsoft.VSDesigner.DataSource.Design.TableAdapterDesigner, Microsoft.VSDesigner" +
        ", Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
    public class soundTableAdapter : global::System.ComponentModel.Component {
        
        private global::System.Data.SQLite.SQLiteDataAdapter _adapter;

        private global::System.Data.SQLite.SQLiteConnection _connection;

        private global::System.Data.SQLite.SQLiteTransaction _transaction;

        private global::System.Data.SQLite.SQLiteCommand[] _commandCollection;

        private bool _clearBeforeFill;

        private string _countCommand;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected internal string CountCommand {

            get {

                return this._countCommand;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        public soundTableAdapter() {
            this.ClearBeforeFill = true;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected internal global::System.Data.SQLite.SQLiteDataAdapter Adapter {

            get {
                if ((this._adapter == null)) {
                    this.InitAdapter();
                }
                return this._adapter;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.SQLite.SQLiteConnection Connection {

            get {
                if ((this._connection == null)) {
                    this.InitConnection();
                }
                return this._connection;
            }

            set {
                this._connection = value;

                if ((this.Adapter.InsertCommand != null)) {
                    this.Adapter.InsertCommand.Connection = value;
                }

                if ((this.Adapter.DeleteCommand != null)) {
                    this.Adapter.DeleteCommand.Connection = value;
                }

                if ((this.Adapter.UpdateCommand != null)) {
                    this.Adapter.UpdateCommand.Connection = value;
                }

                for (int i = 0; (i < this.CommandCollection.Length); i = (i + 1)) {
                    if ((this.CommandCollection[i] != null)) {
                        ((global::System.Data.SQLite.SQLiteCommand)(this.CommandCollection[i])).Connection = value;
                    }
                }
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.SQLite.SQLiteTransaction Transaction {

            get {
                return this._transaction;
            }

            set {
                this._transaction = value;
                for (int i = 0; (i < this.CommandCollection.Length); i = (i + 1)) {
                    this.CommandCollection[i].Transaction = this._transaction;
                }

                if (((this.Adapter != null) 
                            && (this.Adapter.DeleteCommand != null))) {
                    this.Adapter.DeleteCommand.Transaction = this._transaction;
                }

                if (((this.Adapter != null) 
                            && (this.Adapter.InsertCommand != null))) {
                    this.Adapter.InsertCommand.Transaction = this._transaction;
                }

                if (((this.Adapter != null) 
                            && (this.Adapter.UpdateCommand != null))) {
                    this.Adapter.UpdateCommand.Transaction = this._transaction;
                }
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected global::System.Data.SQLite.SQLiteCommand[] CommandCollection {
            get {
                if ((this._commandCollection == null)) {
                    this.InitCommandCollection();
                }
                return this._commandCollection;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        public bool ClearBeforeFill {
            get {
                return this._clearBeforeFill;
            }
            set {
                this._clearBeforeFill = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitAdapter() {
            this._adapter = new global::System.Data.SQLite.SQLiteDataAdapter();
            global::System.Data.Common.DataTableMapping tableMapping = new global::System.Data.Common.DataTableMapping();
            tableMapping.SourceTable = "Table";
            tableMapping.DataSetTable = "sound";
            tableMapping.ColumnMappings.Add("id", "id");
            tableMapping.ColumnMappings.Add("filename", "filename");
            tableMapping.ColumnMappings.Add("description", "description");
            tableMapping.ColumnMappings.Add("folder", "folder");
            tableMapping.ColumnMappings.Add("sample_rate", "sample_rate");
            tableMapping.ColumnMappings.Add("path", "path");
            tableMapping.ColumnMappings.Add("start", "start");
            tableMapping.ColumnMappings.Add("length", "length");
            tableMapping.ColumnMappings.Add("bitrate", "bitrate");
            tableMapping.ColumnMappings.Add("channels", "channels");
            tableMapping.ColumnMappings.Add("date_added", "date_added");
            tableMapping.ColumnMappings.Add("type", "type");
            tableMapping.ColumnMappings.Add("cd_title", "cd_title");
            tableMapping.ColumnMappings.Add("artist", "artist");
            tableMapping.ColumnMappings.Add("coding_history", "coding_history");
            tableMapping.ColumnMappings.Add("original_date", "original_date");
            tableMapping.ColumnMappings.Add("originator_ref", "originator_ref");
            tableMapping.ColumnMappings.Add("originator", "originator");
            tableMapping.ColumnMappings.Add("timecode", "timecode");
            tableMapping.ColumnMappings.Add("category_short", "category_short");
            tableMapping.ColumnMappings.Add("category", "category");
            tableMapping.ColumnMappings.Add("index", "index");
            tableMapping.ColumnMappings.Add("comment", "comment");
            tableMapping.ColumnMappings.Add("episode", "episode");
            tableMapping.ColumnMappings.Add("frame_rate", "frame_rate");
            tableMapping.ColumnMappings.Add("group", "group");
            tableMapping.ColumnMappings.Add("library", "library");
            tableMapping.ColumnMappings.Add("location", "location");
            tableMapping.ColumnMappings.Add("project_name", "project_name");
            tableMapping.ColumnMappings.Add("rating", "rating");
            tableMapping.ColumnMappings.Add("tape", "tape");
            tableMapping.ColumnMappings.Add("scene", "scene");
            tableMapping.ColumnMappings.Add("snap_point", "snap_point");
            tableMapping.ColumnMappings.Add("take", "take");
            tableMapping.ColumnMappings.Add("track_title", "track_title");
            tableMapping.ColumnMappings.Add("composer", "composer");
            tableMapping.ColumnMappings.Add("designer", "designer");
            tableMapping.ColumnMappings.Add("publisher", "publisher");
            tableMapping.ColumnMappings.Add("genre", "genre");
            this._adapter.TableMappings.Add(tableMapping);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitConnection() {
            this._connection = new global::System.Data.SQLite.SQLiteConnection();
            this._connection.ConnectionString = ElveZo.Properties.Settings.Default.elvezoConnectionString;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitCommandCollection() {
            this._commandCollection = new global::System.Data.SQLite.SQLiteCommand[4];
            this._commandCollection[0] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[0].Connection = this.Connection;
            this._commandCollection[0].CommandText = "SELECT id, folder, filename, description, sample_rate, path, start, length, bitr" +
                "ate, channels, date_added, type, cd_title, artist, coding_history, original_da" +
                "te, originator_ref, originator, timecode, category_short, category, [index], co" +
                "mment, episode, frame_rate, [group], library, location, project_name, rating, t" +
                "ape, scene, snap_point, take, track_title, composer, designer, publisher, genre" +
                " FROM sound";
            this._commandCollection[0].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[1] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[1].Connection = this.Connection;
            this._commandCollection[1].CommandText = "SELECT artist, bitrate, category, category_short, cd_title, channels, coding_his" +
                "tory, comment, composer, date_added, description, designer, episode, filename, " +
                "folder, frame_rate, genre, [group], id, [index], length, library, location, ori" +
                "ginal_date, originator, originator_ref, path, project_name, publisher, rating, " +
                "sample_rate, scene, snap_point, start, take, tape, timecode, track_title, type " +
                "FROM sound WHERE (filename LIKE @filename) AND (description LIKE @description)";
            this._commandCollection[1].CommandType = global::System.Data.CommandType.Text;
            global::System.Data.SQLite.SQLiteParameter param_1 = new global::System.Data.SQLite.SQLiteParameter();
            param_1.ParameterName = "@filename";
            param_1.DbType = global::System.Data.DbType.String;
            param_1.Size = 2147483647;
            param_1.SourceColumn = "filename";
            this._commandCollection[1].Parameters.Add(param_1);
            global::System.Data.SQLite.SQLiteParameter param_2 = new global::System.Data.SQLite.SQLiteParameter();
            param_2.ParameterName = "@description";
            param_2.DbType = global::System.Data.DbType.String;
            param_2.Size = 2147483647;
            param_2.SourceColumn = "description";
            this._commandCollection[1].Parameters.Add(param_2);
            this._commandCollection[2] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[2].Connection = this.Connection;
            this._commandCollection[2].CommandText = "SELECT        artist, bitrate, category, category_short, cd_title, channels, c" +
                "oding_history, comment, composer, date_added, description, designer, episode, f" +
                "ilename, folder, \r\n                         frame_rate, genre, [group], id, [index" +
                "], length, library, location, original_date, originator, originator_ref, path, " +
                "project_name, publisher, rating, sample_rate, scene, \r\n                         snap" +
                "_point, start, take, tape, timecode, track_title, type\r\nFROM            sound\r\nWH" +
                "ERE        (filename LIKE @filename) AND (description LIKE @descriptio" +
                "n) LIMIT @limit";
            this._commandCollection[2].CommandType = global::System.Data.CommandType.Text;
            global::System.Data.SQLite.SQLiteParameter param_3 = new global::System.Data.SQLite.SQLiteParameter();
            param_3.ParameterName = "@filename";
            param_3.DbType = global::System.Data.DbType.String;
            param_3.SourceColumn = "filename";
            this._commandCollection[2].Parameters.Add(param_3);
            global::System.Data.SQLite.SQLiteParameter param_4 = new global::System.Data.SQLite.SQLiteParameter();
            param_4.ParameterName = "@description";
            param_4.DbType = global::System.Data.DbType.String;
            param_4.SourceColumn = "description";
            this._commandCollection[2].Parameters.Add(param_4);
            global::System.Data.SQLite.SQLiteParameter param_5 = new global::System.Data.SQLite.SQLiteParameter();
            param_5.ParameterName = "@limit";
            param_5.DbType = global::System.Data.DbType.Int32;
            param_5.DbType = global::System.Data.DbType.Int32;
            this._commandCollection[2].Parameters.Add(param_5);
            this._commandCollection[3] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[3].Connection = this.Connection;
            this._commandCollection[3].CommandText = "INSERT INTO [sound] ([folder], [filename], [description],[sample_rate]) VALUES" +
                " (@folder, @filename, @description,@sample_rate)";
            this._commandCollection[3].CommandType = global::System.Data.CommandType.Text;
            global::System.Data.SQLite.SQLiteParameter param_6 = new global::System.Data.SQLite.SQLiteParameter();
            param_6.ParameterName = "@folder";
            param_6.DbType = global::System.Data.DbType.String;
            param_6.Size = 2147483647;
            param_6.SourceColumn = "folder";
            this._commandCollection[3].Parameters.Add(param_6);
            global::System.Data.SQLite.SQLiteParameter param_7 = new global::System.Data.SQLite.SQLiteParameter();
            param_7.ParameterName = "@filename";
            param_7.DbType = global::System.Data.DbType.String;
            param_7.Size = 2147483647;
            param_7.SourceColumn = "filename";
            this._commandCollection[3].Parameters.Add(param_7);
            global::System.Data.SQLite.SQLiteParameter param_8 = new global::System.Data.SQLite.SQLiteParameter();
            param_8.ParameterName = "@description";
            param_8.DbType = global::System.Data.DbType.String;
            param_8.Size = 2147483647;
            param_8.SourceColumn = "description";
            this._commandCollection[3].Parameters.Add(param_8);
            global::System.Data.SQLite.SQLiteParameter param_9 = new global::System.Data.SQLite.SQLiteParameter();
            param_9.ParameterName = "@sample_rate";
            param_9.DbType = global::System.Data.DbType.Int64;
            param_9.DbType = global::System.Data.DbType.Int64;
            param_9.Size = 8;
            param_9.SourceColumn = "sample_rate";
            this._commandCollection[3].Parameters.Add(param_9);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, true)]
        public virtual int Fill(ElveZoData.soundDataTable dataTable) {
            this.Adapter.SelectCommand = this.CommandCollection[0];
            if ((this.ClearBeforeFill == true)) {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, true)]
        public virtual ElveZoData.soundDataTable GetData() {
            this.Adapter.SelectCommand = this.CommandCollection[0];
            ElveZoData.soundDataTable dataTable = new ElveZoData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillBy(ElveZoData.soundDataTable dataTable, string field1, string val1,string field2,string val2,string field3,string val3,string field4,string val4,int hide_me, int limit, bool hideRecordsGT1,int importCount) {
            string line_limit = " LIMIT " + limit.ToString();
            if (limit == -1)
            {
                //get all records
                line_limit = "";
            }

            //thesaurus. we need to make a piece of dynamic sql to search for each word group in a tag for a record id 
            //we do this by building an AND(search1 AND search2 AND search3) for each thesaurus set based on field1 & val1
            //we know that we are doing a thesaurus query because field2==field1==databaseField.thesaurus
            if (WindowMain.settings.bThesaurus &&
                field1 != "" && field1 != null &&
                field2 != "" && field2 != null &&
                field1 == field2 &&
                val1 != "" && val1 != null &&
                val2 != "" && val2 != null)
            {
                val1 = val2.Replace(") (", ")AND(");
                field2 = "";
            }

            SqlBuilder sb = new SqlBuilder();
            if (field1 != "" && field1 != null)
                sb.AddSearchParam(field1.Replace("'", "''"), val1.Replace("'", "''"), "AND");

            if (field2 != "" && field2 != null)
                sb.AddSearchParam(field2.Replace("'", "''"), val2.Replace("'", "''"), "AND");

            if (field3 != "" && field3 != null)
                sb.AddSearchParam(field3.Replace("'", "''"), val3.Replace("'", "''"), "AND");

            if (field4 != "" && field4 != null)
                sb.AddSearchParam(field4.Replace("'", "''"), val4.Replace("'", "''"), "AND");

            switch (hide_me)
            {
                case 0:
                case 1: sb.AddHideMeParam(hide_me); break;
            }

            //get all the sql search parts from above
            string search = sb.GetSearchParams();
            string query1 = "";
            string query2 = "";
            string Count = "";

            //hide libraries records with more than 1 records e.g. hit Me
            if (hideRecordsGT1)
            {
                if (search.Trim().Length > 0)
                {
                    query1 = "select * from (SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, \r\n                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, \r\n                         track_title, composer, designer, publisher, folder, genre\r\n                         FROM sound, (select id-([index]-1)  as id_x from sound" + search + " AND [index] > 1) t1\r\n                        WHERE id =id_x AND [index] <= 1 \r\n                        union ";
                    query2 = " ) sound";

                    Count = "select count(id) from (SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, \r\n                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, \r\n                         track_title, composer, designer, publisher, folder, genre\r\n                         FROM sound, (select id-([index]-1)  as id_x from sound" + search + " AND [index] > 1) t1\r\n                        WHERE id =id_x AND [index] <= 1 \r\n                        union \r\n                        ";
                    
                }
                //default option is to show index ==1 which is the first file in a library
                search = search + (search.Length == 0 ? " WHERE [index] <= 1 " : " AND [index] <= 1");
            }

            if(importCount>0)
            {
                query1 = "";
                query2 = "";
                search = "";
                Count = "";

                search += search.Length == 0 ? " WHERE id>(select max(id)-" + importCount.ToString() + " from sound) " : " AND id>(select max(id)-" + importCount.ToString() + " from sound)";
            }

            if (Count.Length > 0)
                _countCommand = Count + "SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, \r\n                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, \r\n                         track_title, composer, designer, publisher, folder, genre\r\n                         FROM sound" + search + query2;
            else
                _countCommand = "SELECT COUNT(*) FROM sound" + search;
            
            
            var selectCommand = new global::System.Data.SQLite.SQLiteCommand();
            selectCommand.Connection = this.Connection;
            selectCommand.CommandText = query1 + "SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, \r\n                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, \r\n                         track_title, composer, designer, publisher, folder, genre\r\n                         FROM sound" + search + line_limit + query2;
            selectCommand.CommandType = global::System.Data.CommandType.Text;
            
            this.Adapter.SelectCommand = selectCommand;
            if ((this.ClearBeforeFill == true))
            {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }

        public void GetUnique(string field, System.Windows.Controls.ListBox bradavan)
        {
            if (new string[] { "", "all", "description+filename", "description+filename+folder", "description+filename+category" }.Contains(field.ToLower()))
            {
                return;
            }
            field = field.Replace(" ", "_");
            string column = "[" + field.Replace("]", "]]") + "]";

            bradavan.Items.Clear();

            using (var cmd = new global::System.Data.SQLite.SQLiteCommand())
            {
                cmd.Connection = this.Connection;
                global::System.Data.ConnectionState previousConnectionState = cmd.Connection.State;
                if (cmd.Connection.State != global::System.Data.ConnectionState.Open)
                    cmd.Connection.Open();
                cmd.CommandText = "SELECT DISTINCT " + column + " FROM sound " +
                                    "ORDER BY " + column;
                cmd.CommandType = global::System.Data.CommandType.Text;
                try
                {
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var res = rdr[0].ToString();
                            if (res.Length > 0) // don't allow non values
                            {
                                bradavan.Items.Add(res.ToString());
                            }
                        }
                    }
                }
                finally
                {
                    if (previousConnectionState == global::System.Data.ConnectionState.Closed)
                        cmd.Connection.Close();
                }
            }
            bradavan.Visibility = System.Windows.Visibility.Visible;
            if (bradavan.Items.Count > 0)
                bradavan.SelectedIndex = 0;

            bradavan.Focus();
        }

        public virtual int FillByFolder(ElveZoData.soundDataTable dataTable, string folder, int hide_me, int limit)
        {
            string line_limit = " LIMIT " + limit.ToString();
            if (limit == -1)
            {
                //get all records
                line_limit = "";
            }

            var sb = new SqlBuilder();
            switch (hide_me)
            {
                case 0:
                case 1: sb.AddHideMeParam(hide_me); break;
            }
            var search = sb.GetSearchParams();
            search = "SELECT * FROM sound" + search + (search.Length > 0 ? " AND folder = @folder" : " WHERE folder = @folder") + line_limit + ";";

            var sqlCommand = new global::System.Data.SQLite.SQLiteCommand();
            sqlCommand.Connection = this.Connection;
            sqlCommand.CommandText = search;
            sqlCommand.Parameters.AddWithValue("@folder", folder);
            this.Adapter.SelectCommand = sqlCommand;

            if ((this.ClearBeforeFill == true))
            {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, false)]
        public virtual ElveZoData.soundDataTable GetDataBy(string filename, string description) {
            this.Adapter.SelectCommand = this.CommandCollection[1];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            ElveZoData.soundDataTable dataTable = new ElveZoData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillByLimit(ElveZoData.soundDataTable dataTable, string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            this.Adapter.SelectCommand.Parameters[2].Value = ((int)(limit));
            if ((this.ClearBeforeFill == true)) {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, false)]
        public virtual ElveZoData.soundDataTable GetDataByLimit(string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            this.Adapter.SelectCommand.Parameters[2].Value = ((int)(limit));
            ElveZoData.soundDataTable dataTable = new ElveZoData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Insert, false)]
        public virtual int InsertQuery(string folder, string filename, string description, long sample_rate) {
            global::System.Data.SQLite.SQLiteCommand command = this.CommandCollection[3];
            if ((folder == null)) {
                throw new global::System.ArgumentNullException("folder");
            }
            else {
                command.Parameters[0].Value = ((string)(folder));
            }
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                command.Parameters[1].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                command.Parameters[2].Value = ((string)(description));
            }
            command.Parameters[3].Value = ((long)(sample_rate));
            global::System.Data.ConnectionState previousConnectionState = command.Connection.State;
            if (((command.Connection.State & global::System.Data.ConnectionState.Open) 
                        != global::System.Data.ConnectionState.Open)) {
                command.Connection.Open();
            }
            int returnValue;
            try {
                returnValue = command.ExecuteNonQuery();
            }
            finally {
                if ((previousConnectionState == global::System.Data.ConnectionState.Closed)) {
                    command.Connection.Close();
                }
            }
            return returnValue;
        }
    }
}
