using System.Data.Odbc;

namespace ElveZo.ElveZoCubeDataTableAdapters {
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
        
        private global::System.Data.Odbc.OdbcDataAdapter _adapter;
        
        private global::System.Data.Odbc.OdbcConnection _connection;
        
        private global::System.Data.Odbc.OdbcTransaction _transaction;
        
        private global::System.Data.Odbc.OdbcCommand[] _commandCollection;

        private bool _clearBeforeFill;

        private string _countCommand;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        public soundTableAdapter() {
            this.ClearBeforeFill = true;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected internal string CountCommand {
            get {
                return this._countCommand;
            }
        }
        
        protected internal global::System.Data.Odbc.OdbcDataAdapter Adapter {
            get {
                if ((this._adapter == null)) {
                    this.InitAdapter();
                }
                return this._adapter;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.Odbc.OdbcConnection Connection {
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
                        ((global::System.Data.Odbc.OdbcCommand)(this.CommandCollection[i])).Connection = value;
                    }
                }
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.Odbc.OdbcTransaction Transaction {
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
        protected global::System.Data.Odbc.OdbcCommand[] CommandCollection {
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
            this._adapter = new global::System.Data.Odbc.OdbcDataAdapter();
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
            this._adapter.TableMappings.Add(tableMapping);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitConnection() {
            this._connection = new global::System.Data.Odbc.OdbcConnection();
            this._connection.ConnectionString = global::ElveZo.Properties.Settings.Default.dbConnectionStringforCube;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitCommandCollection() {
            this._commandCollection = new global::System.Data.Odbc.OdbcCommand[4];
            this._commandCollection[0] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[0].Connection = this.Connection;
            this._commandCollection[0].CommandText = @"SELECT        id, path, filename, description, start, length, hide_me, bitrate, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, 
                         originator, timecode, category_short, category, ""index"", comment, episode, frame_rate, ""group"", library, location, project_name, rating, tape, scene, snap_point, take, 
                         track_title, composer, designer, publisher, folder, genre
FROM            sound";
            this._commandCollection[0].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[1] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[1].Connection = this.Connection;
            this._commandCollection[1].CommandText = "SELECT artist, bitrate, category, category_short, cd_title, channels, coding_histo" +
                "ry, comment, composer, date_added, description, designer, episode, filename, fol" +
                "der, frame_rate, genre, [group], id, [index], length, library, location, original" +
                "_date, originator, originator_ref, path, project_name, publisher, rating, sample" +
                "_rate, scene, snap_point, start, take, tape, timecode, track_title, type FROM sou" +
                "nd WHERE (filename LIKE @filename) AND (description LIKE @description)";
            this._commandCollection[1].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[1].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@filename", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "filename", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[1].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@description", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "description", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[2] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[2].Connection = this.Connection;
            this._commandCollection[2].CommandText = "SELECT        artist, bitrate, category, category_short, cd_title, channels, coding_" +
                "history, comment, composer, date_added, description, designer, episode, filename" +
                ", folder, \r\n                         frame_rate, genre, [group], id, [index], length, library, location, or" +
                "iginal_date, originator, originator_ref, path, project_name, publisher, rating, " +
                "sample_rate, scene, \r\n                         snap_point, start, take, tape, timeco" +
                "de, track_title, type\r\nFROM            sound\r\nWHERE        (filename LIKE @filename" +
                ") AND (description LIKE @description) LIMIT @limit";
            this._commandCollection[2].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[2].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@filename", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "filename", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[2].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@description", global::System.Data.Odbc.OdbcType.VarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "description", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[2].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@limit", global::System.Data.Odbc.OdbcType.Int, 0, global::System.Data.ParameterDirection.Input, 0, 0, "limit", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[3].Connection = this.Connection;
            this._commandCollection[3].CommandText = "INSERT INTO [sound] ([folder], [filename], [description],[sample_rate]) VALUES (" +
                "@folder, @filename, @description,@sample_rate)";
            this._commandCollection[3].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@folder", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "folder", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@filename", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "filename", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@description", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "description", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@sample_rate", global::System.Data.Odbc.OdbcType.VarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "sample_rate", global::System.Data.DataRowVersion.Current, false, null));
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, true)]
        public virtual int Fill(ElveZoCubeData.soundDataTable dataTable) {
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
        public virtual ElveZoCubeData.soundDataTable GetData() {
            this.Adapter.SelectCommand = this.CommandCollection[0];
            ElveZoCubeData.soundDataTable dataTable = new ElveZoCubeData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillBy(ElveZoCubeData.soundDataTable dataTable, string field1, string val1, string field2,string val2,string field3,string val3,string field4,string val4, int hide_me, int limit, bool hideRecordsGT1,int importCount) {

            string strLimit = " LIMIT " + limit.ToString();
            if (limit == -1) { strLimit = ""; } //-1 means no limit clause

            if (WindowMain.settings.bThesaurus && field1 != "" && field1 != null && field2 != "" && field2 != null && field1 == field2 && val1 != "" && val1 != null && val2 != "" && val2 != null) // combine common topic/record and concat with and
            {
                val1 = val2.Replace(") (", ")AND(");
                field2 = "";
            }

            SqlBuilder ssb = new SqlBuilder();
            //Format - Build where clauses for 'AND' and 'OR' operators and search terms with '*', '**', '', '%', '%%'
            if (field1 != "" || field1 == null) { ssb.AddSearchParam(field1.Replace("'", "''"), val1.Replace("'", "''"), "AND"); }
            if (field2 != "" || field2 == null) { ssb.AddSearchParam(field2.Replace("'", "''"), val2.Replace("'", "''"), "AND"); }

            if (field3 != "" || field3 == null) { ssb.AddSearchParam(field3, val3.Replace("'", "''"), "AND"); }                    
            if (field4 != "" || field4 == null) { ssb.AddSearchParam(field4, val4.Replace("'", "''"), "AND"); }
               

            //Checks query not hiding any records.  
            switch (hide_me)
            {
                case 1:
                case 0:
                    ssb.AddHideMeParam(hide_me);
                    break;
            }

            string searchParams = ssb.GetSearchParams();
            string countTakesGT1Query = "";
            string queryTakesGT1Left = "";
            string queryTakesGT1Right = "";
            string countTakesGT1Right = "";

            if (hideRecordsGT1) //if user chooses to hide takes > 1 
            {
                //adjust queries to hide these records
                if (searchParams.Trim().Length > 0)
                {
                    queryTakesGT1Left = @"select * from (SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, 
                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, 
                         track_title, composer, designer, publisher, folder, genre
                         FROM sound, (select id-([index]-1)  as id_x from sound" + searchParams + @" AND [index] > 1) t1
                        WHERE id =id_x AND [index] <= 1 
                        union ";
                    queryTakesGT1Right = " ) sound";

                        countTakesGT1Query = @"select count(id) from (SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, 
                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, 
                         track_title, composer, designer, publisher, folder, genre
                         FROM sound, (select id-([index]-1)  as id_x from sound" + searchParams + @" AND [index] > 1) t1
                        WHERE id =id_x AND [index] <= 1 
                        union 
                        ";
                    countTakesGT1Right = " ) sound";                    
                }

                searchParams += searchParams.Length == 0 ? " WHERE [index] <= 1 " : " AND [index] <= 1"; //append to previous search statement
            }

            if (importCount > 0) //if user chooses to show only the last search import, override the 'hide takes > 1' choice
            {
                queryTakesGT1Left = "";
                queryTakesGT1Right = "";
                countTakesGT1Query = "";  //clear the count query
                searchParams = " WHERE  id>(select max(id)-" + importCount.ToString() + " from sound) "; //replace the existing search
            }


            if (countTakesGT1Query.Length > 0)
            { this._countCommand = (countTakesGT1Query + @"SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, 
                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, 
                         track_title, composer, designer, publisher, folder, genre
                         FROM sound" + searchParams + countTakesGT1Right); }
            else
            { this._countCommand = ("SELECT COUNT(*) FROM sound" + searchParams); }; //usual method
            
            OdbcCommand fbyCommand = new System.Data.Odbc.OdbcCommand();
            fbyCommand.Connection = this.Connection;
            fbyCommand.CommandText = (queryTakesGT1Left + @"SELECT id,path,filename,description,start,length,ifnull(bitrate,0) as bitrate,ifnull(channels,0) as channels,date_added,ifnull(sample_rate,0) as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, 
                         originator,ifnull(timecode,0) as timecode, category_short, category,ifnull([index],0) as [index], comment, episode, frame_rate, [group], library, location, project_name,ifnull(rating,0) as rating, tape, scene,ifnull(snap_point,0) as snap_point, take, 
                         track_title, composer, designer, publisher, folder, genre
                         FROM sound" + searchParams + strLimit + queryTakesGT1Right);            
                    fbyCommand.CommandType = System.Data.CommandType.Text; 
                
            this.Adapter.SelectCommand = fbyCommand;
            
            if ((this.ClearBeforeFill == true)) { 
                dataTable.Clear();
            }
            
            int returnValue = this.Adapter.Fill(dataTable); 
            return returnValue;
        }

        /// <summary>
        /// Sets the contents of a listbox with unique entries from sqlite.
        /// </summary>
        /// <param name="field">The database column to scan.</param>
        /// <param name="bradavan">The listbox to fill.</param>
        public void GetUnique(string field, System.Windows.Controls.ListBox bradavan)
        {
            switch (field.ToLower())
            {
                case "":
                case "all":
                case "description+filename":
                case "description+filename+folder":
                case "description+filename+category":
                    return;
                default:
                    break;
            }

            field = field.Replace(" ", "_");
            if (!System.Text.RegularExpressions.Regex.IsMatch(field, "^[A-Za-z0-9_]+$")) { return; } //only plain column names
            bradavan.Items.Clear(); 

            using (OdbcCommand command = new OdbcCommand())
            {  
                command.Connection = this.Connection;
                bool wasClosed = command.Connection.State == System.Data.ConnectionState.Closed;
                if (wasClosed) { command.Connection.Open(); }
                command.CommandText = "SELECT DISTINCT " + field.ToString() + " FROM sound ORDER BY " + field.ToString();
                command.CommandType = System.Data.CommandType.Text;

                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string unique = reader[0].ToString();
                        if (unique.Length > 0)
                        {
                            bradavan.Items.Add(unique.ToString());
                        }
                    }
                }
                if (wasClosed) { command.Connection.Close(); }
            }

            bradavan.Visibility = System.Windows.Visibility.Visible;

            if (bradavan.Items.Count > 0) { bradavan.SelectedIndex = 0; } //default to first item            
            bradavan.Focus();
        }


        public virtual int FillByFolder(ElveZoCubeData.soundDataTable dataTable ,string folder, int hide_me, int limit) {
            string strLimit = " LIMIT " + limit.ToString();
            if (limit == -1) { strLimit = ""; } //-1 means no limit clause

            SqlBuilder ssb = new SqlBuilder();


            //Checks query not hiding any records.  
            switch (hide_me)
            {
                case 1:
                case 0:
                    ssb.AddHideMeParam(hide_me);
                    break;
            }

            string fbyquery = ssb.GetSearchParams() + strLimit;
                fbyquery = "SELECT * FROM sound" + (fbyquery.Length > 0 ? string.Format(" AND folder = '{0}';", folder.Replace("'", "''").Replace("%", "%%").Replace("*", "**")) : string.Format(" WHERE folder = '{0}';", folder.Replace("'", "''").Replace("%", "%%").Replace("*", "**")));
            OdbcCommand fbyCommand = new System.Data.Odbc.OdbcCommand();
            fbyCommand.Connection = this.Connection;
                        fbyCommand.CommandText = fbyquery;
                 this.Adapter.SelectCommand = fbyCommand;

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
        public virtual ElveZoCubeData.soundDataTable GetDataBy(string filename, string description) {
            this.Adapter.SelectCommand = this.CommandCollection[1];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            ElveZoCubeData.soundDataTable dataTable = new ElveZoCubeData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillByLimit(ElveZoCubeData.soundDataTable dataTable, string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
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
        public virtual ElveZoCubeData.soundDataTable GetDataByLimit(string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            this.Adapter.SelectCommand.Parameters[2].Value = ((int)(limit));
            ElveZoCubeData.soundDataTable dataTable = new ElveZoCubeData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Insert, false)]
        public virtual int InsertQuery(string folder, string filename, string description, string sample_rate) {
            global::System.Data.Odbc.OdbcCommand command = this.CommandCollection[3];
            if ((folder == null)) {
                throw new global::System.ArgumentNullException("@folder");
            }
            else {
                command.Parameters[0].Value = ((string)(folder));
            }
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                command.Parameters[1].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
            }
            else {
                command.Parameters[2].Value = ((string)(description));
            }
            if ((sample_rate == null)) {
                throw new global::System.ArgumentNullException("@sample_rate");
            }
            else {
                command.Parameters[3].Value = ((string)(sample_rate));
            }
            global::System.Data.ConnectionState previousConnectionState = command.Connection.State;
            if (((command.Connection.State & global::System.Data.ConnectionState.Open) 
                        != global::System.Data.ConnectionState.Open)) {
                command.Connection.Open();
            }
            try {
                int returnValue = command.ExecuteNonQuery();
                return returnValue;
            }
            finally {
                if ((previousConnectionState == global::System.Data.ConnectionState.Closed)) {
                    command.Connection.Close();
                }
            }
        }

    }
}
