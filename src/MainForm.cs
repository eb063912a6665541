/*
 * Builds a C# entity project from a SQL Server database. Server names are read from the registry
 * into a tree. Picking a server shows a SecurityForm and lists that server's databases. Picking a
 * database builds the connection string from three fragment properties: InitialCatelog, DataSource
 * and SecurityString. The generate button then checks that a connection string and an output
 * folder are set, fills the embedded SLN, AssemblyInfo, CSPROJ and Entity templates by text
 * replacement, and writes a solution, a project and one class file per table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.IO;

namespace MsSqlGenerator
{
    public class MainForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox txtConnString;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnGenerator;
        private System.Windows.Forms.TreeView trList;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnSavePath;
        private System.Windows.Forms.Label lblOutPath;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtNS;

        /// <summary>
        /// Holds designer components, if any were added; Dispose releases them only when disposing
        /// is true.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("Services");
            this.txtConnString = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnGenerator = new System.Windows.Forms.Button();
            this.trList = new System.Windows.Forms.TreeView();
            this.label2 = new System.Windows.Forms.Label();
            this.btnSavePath = new System.Windows.Forms.Button();
            this.lblOutPath = new System.Windows.Forms.Label();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.label3 = new System.Windows.Forms.Label();
            this.txtNS = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtConnString
            // 
            this.txtConnString.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.txtConnString.Enabled = false;
            this.txtConnString.Location = new System.Drawing.Point(214, 56);
            this.txtConnString.Multiline = true;
            this.txtConnString.Name = "txtConnString";
            this.txtConnString.Size = new System.Drawing.Size(513, 81);
            this.txtConnString.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.label1.Location = new System.Drawing.Point(219, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(113, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "Connection String:";
            // 
            // btnGenerator
            // 
            this.btnGenerator.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.btnGenerator.Location = new System.Drawing.Point(545, 230);
            this.btnGenerator.Name = "btnGenerator";
            this.btnGenerator.Size = new System.Drawing.Size(182, 23);
            this.btnGenerator.TabIndex = 4;
            this.btnGenerator.Text = "Generate Entity Solution";
            this.btnGenerator.UseVisualStyleBackColor = false;
            this.btnGenerator.Click += new System.EventHandler(this.btnGenerator_Click);
            // 
            // trList
            // 
            this.trList.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.trList.Location = new System.Drawing.Point(12, 30);
            this.trList.Name = "trList";
            treeNode1.Name = "Services";
            treeNode1.Text = "Services";
            this.trList.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode1});
            this.trList.Size = new System.Drawing.Size(186, 237);
            this.trList.TabIndex = 5;
            this.trList.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.trList_AfterSelect);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.label2.Location = new System.Drawing.Point(219, 159);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(125, 12);
            this.label2.TabIndex = 6;
            this.label2.Text = "Entity Out Put Path:";
            // 
            // btnSavePath
            // 
            this.btnSavePath.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.btnSavePath.Location = new System.Drawing.Point(350, 154);
            this.btnSavePath.Name = "btnSavePath";
            this.btnSavePath.Size = new System.Drawing.Size(147, 23);
            this.btnSavePath.TabIndex = 7;
            this.btnSavePath.Text = "Select Save Path";
            this.btnSavePath.UseVisualStyleBackColor = false;
            this.btnSavePath.Click += new System.EventHandler(this.btnSavePath_Click);
            // 
            // lblOutPath
            // 
            this.lblOutPath.AutoSize = true;
            this.lblOutPath.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.lblOutPath.Location = new System.Drawing.Point(231, 190);
            this.lblOutPath.Name = "lblOutPath";
            this.lblOutPath.Size = new System.Drawing.Size(0, 12);
            this.lblOutPath.TabIndex = 8;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.label3.Location = new System.Drawing.Point(219, 234);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(65, 12);
            this.label3.TabIndex = 9;
            this.label3.Text = "Namespace:";
            // 
            // txtNS
            // 
            this.txtNS.Location = new System.Drawing.Point(298, 230);
            this.txtNS.Name = "txtNS";
            this.txtNS.Size = new System.Drawing.Size(227, 21);
            this.txtNS.TabIndex = 10;
            this.txtNS.Text = "Fabrikam.Entity";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(128, 128, 255);
            this.ClientSize = new System.Drawing.Size(758, 293);
            this.Controls.Add(this.txtNS);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.lblOutPath);
            this.Controls.Add(this.btnSavePath);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.trList);
            this.Controls.Add(this.btnGenerator);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtConnString);
            this.Name = "MainForm";
            this.Text = "MsSql Entity Generator Tool";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Holds a full connection-string fragment rather than a bare name, for example "Initial
        /// Catalog=Orders;", so the three fragments can be joined directly.
        /// </summary>
        private string initialCatelog;

        public string InitialCatelog
        {
            get { return initialCatelog; }
            set { initialCatelog = value; }
        }

        /// <summary>
        /// Holds a fragment such as "Data Source=SERVER1;", set whenever a server or database node
        /// is selected.
        /// </summary>
        private string dataSource;

        public string DataSource
        {
            get { return dataSource; }
            set { dataSource = value; }
        }

        /// <summary>
        /// The third fragment, always appended last. A copy is stored in each server node's Tag
        /// once its databases are listed.
        /// </summary>
        private string securityString;

        public string SecurityString
        {
            get { return securityString; }
            set { securityString = value; }
        }

        public MainForm()
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();

            // Must run after InitializeComponent, because it adds servers under trList.Nodes[0],
            // the "Services" node created there.
            InitSqlServers();
        }

        private void btnConnection_Click(object sender, EventArgs e)
        {
            string constr = txtConnString.Text;
            SqlConnection con = new SqlConnection(constr);
        }

        private void btnGenerator_Click(object sender, EventArgs e)
        {
            // Both inputs are required. When both are missing, two message boxes are shown, one
            // after the other.
            if (!string.IsNullOrEmpty(txtConnString.Text) && !string.IsNullOrEmpty(lblOutPath.Text))
            {
                // The button is disabled during generation, which runs on the UI thread. A failure
                // is shown in place of the success message, and the button is enabled again.
                btnGenerator.Enabled = false;

                // The namespace text also names the project folder, the .sln and .csproj files and
                // every #NS placeholder, so an empty value would produce paths like "out\\.sln".
                if (string.IsNullOrEmpty(txtNS.Text))
                {
                    txtNS.Text = "Fabrikam";
                }
                try
                {
                    CreateProject();

                    MessageBox.Show("Generate successfully!");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                btnGenerator.Enabled = true;
            }
            else
            {
                if (string.IsNullOrEmpty(txtConnString.Text))
                {
                    MessageBox.Show("Please select a database!");
                }
                if (string.IsNullOrEmpty(lblOutPath.Text))
                {
                    MessageBox.Show("Please select a output path!");
                }
            }
        }

        /// <summary>
        /// Writes all output with "\\" joins. For example, with out path C:\out and namespace
        /// Fabrikam.Entity it writes C:\out\Fabrikam.Entity.sln,
        /// C:\out\Fabrikam.Entity\Fabrikam.Entity.csproj,
        /// C:\out\Fabrikam.Entity\Properties\AssemblyInfo.cs, and C:\out\Fabrikam.Entity\Orders.cs
        /// for a table Orders. Existing files are overwritten.
        /// </summary>
        protected void CreateProject()
        {
            string outPath = lblOutPath.Text;
            string projectPath = outPath + "\\" + txtNS.Text;
            string infoPath = projectPath + "\\" + "Properties";
            Directory.CreateDirectory(projectPath);
            Directory.CreateDirectory(infoPath);

            // One project GUID is substituted into the solution, AssemblyInfo and csproj templates
            // so that they refer to the same project. The solution GUID is used only in the .sln.
            string projectid = Guid.NewGuid().ToString();

            #region Create .sln file.

            string projectName = txtNS.Text;
            string slnid = Guid.NewGuid().ToString();

            string slnString = Properties.Resources.SLN.Replace("#NS", projectName).Replace("#PID", projectid).Replace("#SLNID", slnid);

            File.WriteAllText(outPath + "\\" + projectName + ".sln", slnString);

            #endregion

            #region Create Info.cs file.

            string infoString = Properties.Resources.AssemblyInfo.Replace("#PID", projectid).Replace("#NS", projectName);

            File.WriteAllText(infoPath + "\\" + "AssemblyInfo.cs", infoString);

            #endregion

            // Get Server Tables Info

            string connectionString = txtConnString.Text;

            SqlConnection con = new SqlConnection(connectionString);
            SqlCommand com = new SqlCommand();
            com.Connection = con;
            // sp_tables returns every object visible to the login, each with a TABLE_TYPE. Only
            // rows whose type is exactly "TABLE" are kept below.
            com.CommandText = "Exec sp_tables";

            List<string> entityNames = new List<string>();
            StringBuilder entityXMLnames = new StringBuilder();

            try
            {
                con.Open();
                IDataReader dr = com.ExecuteReader();
                while (dr.Read())
                {
                    if ("TABLE" == dr["TABLE_TYPE"].ToString())
                    {
                        // The real table name is kept to query the table; spaces become "__" only
                        // in the class and file name, so that it is a valid C# identifier.
                        entityNames.Add(dr["TABLE_NAME"].ToString());
                        entityXMLnames.Append(string.Format("<Compile Include=\"{0}.cs\" />",
                            dr["TABLE_NAME"].ToString().Replace(" ", "__"))).Append(Environment.NewLine);
                    }
                }
                dr.Close();
            }
            finally { con.Close(); }

            #region Create csproj file.

            // #Items receives one Compile element per table found by sp_tables, so the project
            // lists exactly the files written below. If the table query fails, generation stops
            // before the project is written.
            string csprojString = Properties.Resources.CSPROJ.Replace("#NS", projectName).Replace("#PID", projectid).Replace("#Items", entityXMLnames.ToString());

            File.WriteAllText(projectPath + "\\" + projectName + ".csproj", csprojString);

            #endregion

            // Lists a table's columns with their type names, identity columns first because of the
            // descending IsIdentity order. Rows with type sysname are excluded from the join. The
            // same @tableName parameter serves this query and the key query.
            string commandText = @"select a.[name] as [name],b.[name] as [type],a.[length] as [length],
                            COLUMNPROPERTY(OBJECT_ID(@tableName),a.[name],'IsIdentity') IsIdentity 
                            from syscolumns a 
                            inner join systypes b on a.xtype = b.xtype 
                            where a.id = object_id(@tableName)  and b.[name] <> 'sysname'  order by IsIdentity desc ";
            // Returns one row per primary-key column, with its name in COLUMN_NAME. A table
            // without a key returns no rows.
            string sqlpk = "exec sp_pkeys @tableName";
            if (entityNames.Count != 0)
            {
                foreach (string tmpName in entityNames)
                {
                    StringBuilder columnElements = new StringBuilder();
                    // The one command object is reused for every table and query, so the parameter
                    // from the previous table must be removed before adding this one.
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@tableName", tmpName);
                    com.CommandText = sqlpk;
                    DataSet ds = new DataSet();
                    // The adapter opens and closes the connection itself when it is closed, which
                    // is why the key query runs before con.Open below. A failure here, as in the
                    // try below, ends the whole generation.
                    SqlDataAdapter adpt = new SqlDataAdapter(com);
                    adpt.Fill(ds);
                    DataTable dt = ds.Tables[0];

                    com.CommandText = commandText;
                    try
                    {
                        con.Open();
                        IDataReader dr = com.ExecuteReader();
                        while (dr.Read())
                        {
                            // Each column is compared with every key column. For a key column Id
                            // that is an identity, the result is [Primary("Id",Auto=true)]. For a
                            // key column that is not an identity, it is [Primary("Id")]. For a
                            // non-key column Name, the empty result falls through to
                            // [Column("Name")].
                            string primary = string.Empty;
                            if (dt.Rows.Count != 0)
                            {
                                foreach (DataRow pr in dt.Rows)
                                {
                                    if (dr["name"].ToString() == pr["COLUMN_NAME"].ToString())
                                    {
                                        if (dr["IsIdentity"].ToString() == "1")
                                        {
                                            primary = string.Format("[Primary(\"{0}\",Auto=true)]", dr["name"].ToString());
                                        }
                                        else
                                        {
                                            primary = string.Format("[Primary(\"{0}\")]", dr["name"].ToString());
                                        }
                                    }
                                }
                            }
                            primary = primary == string.Empty ? string.Format("[Column(\"{0}\")]", dr["name"].ToString()) : primary;

                            string type = GetTypeString(dr["type"].ToString());
                            string name = dr["name"].ToString();
                            columnElements.Append(Environment.NewLine).Append("\t\t").Append(primary).Append(Environment.NewLine)
                                .Append(type).Append("\t").Append(name).Append("{get;set;}");
                        }
                        dr.Close();
                        // #TABNAME receives the real table name with spaces, while #ENTITYNAME and
                        // the file name take the "__" form.
                        string entityString = Properties.Resources.Entity.Replace("#NS", projectName)
                            .Replace("#TABNAME", tmpName).Replace("#ENTITYNAME", tmpName.Replace(" ", "__")).Replace("#COLUMNS", columnElements.ToString());
                        File.WriteAllText(projectPath + "\\" + tmpName.Replace(" ", "__") + ".cs", entityString);
                    }
                    finally { con.Close(); }
                }
            }
        }

        /// <summary>
        /// Matches the type name case-insensitively through ToLower, so "NVarChar" gives "string"
        /// and "MONEY" gives "decimal". Any name not listed, such as a user-defined type, also
        /// gives "string". The result is never a nullable type, so a nullable int column still
        /// yields int.
        /// </summary>
        private string GetTypeString(string dbTypeString)
        {
            string csTypestring = string.Empty;
            switch (dbTypeString.ToLower())
            {
                case "bigint":
                    csTypestring = "long"; break;
                case "char":
                case "nchar":
                case "ntext":
                case "varchar":
                case "text":
                case "xml":
                case "nvarchar": csTypestring = "string"; break;
                case "varbinary":
                case "binary":
                case "image":
                case "timestamp": csTypestring = "byte[]"; break;
                case "bit": csTypestring = "Boolean"; break;
                case "smalldatetime":
                case "datetime": csTypestring = "DateTime"; break;
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney": csTypestring = "decimal"; break;
                case "float":
                case "real": csTypestring = "Double"; break;
                case "int":
                case "smallint": csTypestring = "int"; break;
                case "sql_variant": csTypestring = "Object"; break;
                case "tinyint": csTypestring = "byte"; break;
                case "uniqueidentifier": csTypestring = "Guid"; break;
                default: csTypestring = "string"; break;
            }
            return csTypestring;
        }

        private void InitSqlServers()
        {
            // Each value name under this key is taken as a server name. When the key is absent,
            // the tree keeps only the Services node.
            string slKey = @"SOFTWARE\Microsoft\MSSQLServer\Client\SuperSocketNetLib\LastConnect";
            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(slKey);
            if (myKey == null)
            {
                return;
            }
            string[] valName = myKey.GetValueNames();
            int valnum = valName.Length;
            if (valnum > 0)
            {
                for (int i = 0; i < valnum; i++)
                {
                    // Servers are added under the root node, so each one becomes a child of
                    // "Services", which trList_AfterSelect relies on.
                    trList.Nodes[0].Nodes.Add(valName[i]);
                }
            }
            myKey.Close();
        }

        /// <summary>
        /// The tree has three levels: the Services root, servers under it, and databases under each
        /// server. Selecting the root does nothing because it has no parent, so the Parent.Parent
        /// check is reached only by nodes at least two levels down.
        /// </summary>
        private void trList_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Parent != null)
            {
                if (e.Node.Parent.Text == "Services")
                {
                    // Set before the SecurityForm opens, and the form receives this instance.
                    DataSource = string.Format("Data Source={0};", e.Node.Text);
                    SecurityForm ucform = new SecurityForm(this);
                    if (DialogResult.OK == ucform.ShowDialog())
                    {
                        // The database list is read from master, whichever database is chosen
                        // afterwards.
                        InitialCatelog = string.Format("Initial Catalog=Master;");
                        GetDBInstances(e.Node);
                    }
                }
                else if (e.Node.Parent.Parent.Text == "Services")
                {
                    // The database's own server, and the login that listed its databases, complete
                    // the string, whichever server was selected since.
                    DataSource = string.Format("Data Source={0};", e.Node.Parent.Text);
                    SecurityString = (string)e.Node.Parent.Tag;
                    InitialCatelog = string.Format("Initial Catalog={0};", e.Node.Text);
                    // The generate step connects with this text, so a database must be picked
                    // before generating.
                    txtConnString.Text = InitialCatelog + DataSource + SecurityString;
                }
            }
        }

        private void GetDBInstances(TreeNode node)
        {
            // Joins the current fragments, for example "Initial Catalog=Master;Data
            // Source=SERVER1;" followed by the security fragment.
            string connectionString = InitialCatelog + DataSource + SecurityString;

            SqlConnection con = new SqlConnection(connectionString);
            SqlCommand com = new SqlCommand();
            com.Connection = con;
            com.CommandText = "Exec sp_helpdb";
            try
            {
                con.Open();
                IDataReader dr = com.ExecuteReader();
                // Each database name becomes a child of the server node, once however often the
                // server is selected.
                node.Nodes.Clear();
                // Saves the security fragment in effect when the list was read, so that selecting
                // one of these databases later restores it, even after another server's dialog has
                // changed SecurityString.
                node.Tag = SecurityString;
                while (dr.Read())
                {
                    node.Nodes.Add(dr["Name"].ToString());
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                // Failures from Open or ExecuteReader are caught before the Clear, so the node
                // keeps its earlier children and Tag.
                MessageBox.Show(ex.Message);
            }
            finally { con.Close(); }
        }

        private void btnSavePath_Click(object sender, EventArgs e)
        {
            if (DialogResult.OK == folderBrowserDialog1.ShowDialog())
            {
                // The label is both the display of the chosen folder and the value
                // btnGenerator_Click checks and CreateProject writes into. It stays empty until a
                // folder is chosen.
                lblOutPath.Text = folderBrowserDialog1.SelectedPath;
            }
        }
    }
}
