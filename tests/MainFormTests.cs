/*
 * xUnit tests that drive MainForm through its private fields by reflection, against a shared
 * StandIn fixture running a python3 script that serves the Shop database with login sa/pw. Actions
 * that open modal windows are wrapped in Answering, whose timer fires inside the modal loop,
 * records each window's texts, fills it and presses the named button. ShopPicked builds a form
 * with two server nodes and a picked database. Generate points the form at a fresh temp folder,
 * and the tests then read the solution, project and entity files that appear there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MsSqlGenerator.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in from stubs/ on a free port, serving a database of the tests' own.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// The schema covers an identity key, a composite key, a table name with a space, one with
        /// a double underscore, timestamp, money, float and ntext columns, and a view that the
        /// generation test expects to produce no entity.
        /// </summary>
        private const string Database = @"
CREATE TABLE [Products] ([ProductID] int IDENTITY(1,1) PRIMARY KEY, [Name] nvarchar(50), [Stamp] timestamp, [Price] money);
CREATE TABLE [Order Lines] ([OrderID] int NOT NULL, [LineNo] smallint NOT NULL, [Qty] float, PRIMARY KEY ([OrderID], [LineNo]));
CREATE TABLE [Audit__Log] ([Entry] bigint PRIMARY KEY, [Body] ntext);
CREATE VIEW [ProductNames] AS SELECT [Name] FROM [Products];";

        /// <summary>
        /// Kept only so Dispose can end the script.
        /// </summary>
        private readonly Process process;

        /// <summary>
        /// Uses the "host,port" form that SQL Server connection strings take for a non-default
        /// port, e.g. "localhost,50123".
        /// </summary>
        public string DataSource { get; private set; }

        public StandIn()
        {
            // A fresh folder per fixture, so fixtures never share files; the file name Shop.sql
            // matches the database node "Shop" that the tests look for.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Shop.sql"), Database);
            // Binding to port 0 lets the OS choose a free port, which is read back and then
            // released so the script can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder until stubs/sqlserver.py is found.
            while (!File.Exists(Path.Combine(root, "stubs", "sqlserver.py")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" returns
                // "a/b", so without the trim the first step would not move up.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // UseShellExecute must be false for RedirectStandardOutput to be allowed.
            process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} --databases \"{2}\" --user sa --password pw",
                Path.Combine(root, "stubs", "sqlserver.py"), port, folder)) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the script writes its first line, so DataSource is not published before
            // that output.
            process.StandardOutput.ReadLine();
            DataSource = "localhost," + port;
        }

        public void Dispose()
        {
            // WaitForExit makes sure the process is gone when Dispose returns; the failure test
            // relies on a disposed StandIn no longer answering.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same StandIn, created once and disposed
    /// after the last test.
    /// </summary>
    public class MainFormTests : IClassFixture<StandIn>
    {
        private readonly StandIn server;

        public MainFormTests(StandIn server)
        {
            this.server = server;
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call throw NullReferenceException.
        /// </summary>
        private static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Does what a user does; each window that it opens is answered, after fill, with its
        /// button of the text given. Returns the texts that the windows held.</summary>
        private static List<string> Answering(string answer, Action act, Action<Form> fill = null)
        {
            List<string> shown = new List<string>();
            // A WinForms timer ticks on the UI thread only while messages are pumped, which
            // ShowDialog does, so the tick runs while act is blocked inside a modal window.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // ToList takes a snapshot, because clicking a button closes the window and changes
                // OpenForms during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    // Gathers every non-empty private string field of the window, in field order,
                    // as the text it showed.
                    shown.AddRange(dialog.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(dialog)).Where(t => !string.IsNullOrEmpty(t)));
                    fill?.Invoke(dialog);
                    // First throws when no button carries the answer text, which fails the test.
                    dialog.Controls.OfType<Button>().First(b => b.Text == answer).PerformClick();
                }
            };
            timer.Start();
            act();
            // Stopping after act returns keeps this timer from answering windows opened by later
            // code.
            timer.Stop();
            return shown;
        }

        private static List<string> Click(MainForm form, string button, string answer)
        {
            // Presses the button held in the named private field of the form.
            return Answering(answer, () => Get<Button>(form, button).PerformClick());
        }

        /// <summary>Selects a node; a SecurityForm that opens is answered with the login given, or
        /// cancelled when the user is null.</summary>
        private static void Select(MainForm form, TreeNode node, string user = null, string password = null)
        {
            // Assigning SelectedNode raises the tree's selection events, which is where MainForm
            // may open a SecurityForm.
            Answering(user == null ? "Cancel" : "OK", () => Get<TreeView>(form, "trList").SelectedNode = node, dialog =>
            {
                if (dialog is SecurityForm)
                {
                    Get<TextBox>(dialog, "txtUser").Text = user;
                    Get<TextBox>(dialog, "txtPassword").Text = password;
                }
            });
        }

        /// <summary>
        /// Showing the form creates its handles; the node goes under the first root, which the
        /// registry test finds labelled "Services".
        /// </summary>
        private TreeNode AddServer(MainForm form, string dataSource = null)
        {
            form.Show();
            return Get<TreeView>(form, "trList").Nodes[0].Nodes.Add(dataSource ?? server.DataSource);
        }

        /// <summary>A main form on which a user logged in to the stand-in, was refused at the same stand-in
        /// under another name, picked the database Shop under the first name, then logged in under the other.</summary>
        private MainForm ShopPicked(StandIn on = null)
        {
            MainForm form = new MainForm();
            string dataSource = (on ?? server).DataSource;
            // The second node reaches the same port under another host text, so MainForm treats
            // the two as different servers.
            TreeNode node = AddServer(form, dataSource), other = AddServer(form, dataSource.Replace("localhost", "127.0.0.1"));
            Select(form, node, "sa", "pw");
            Select(form, other, "sa", "wrong");
            // No user is passed, so any window that opens here is cancelled.
            Select(form, node.Nodes.Cast<TreeNode>().Single(n => n.Text == "Shop"));
            Select(form, other, "sa", "pw");
            return form;
        }

        private static List<string> Generate(MainForm form, string folder)
        {
            // Sets the label directly, in place of the folder dialog.
            Get<Label>(form, "lblOutPath").Text = folder;
            // Clears txtNS, so the names asserted on the output are the ones MainForm uses when no
            // namespace is entered.
            Get<TextBox>(form, "txtNS").Text = "";
            return Click(form, "btnGenerator", "OK");
        }

        [Fact]
        public void ServicesListsTheServersInTheRegistry()
        {
            // Writing under HKEY_LOCAL_MACHINE needs elevated rights.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Client\SuperSocketNetLib\LastConnect").SetValue("testserver", "DBMSSOCN,testserver");
            MainForm form = new MainForm();
            TreeNode services = Get<TreeView>(form, "trList").Nodes[0];
            Assert.Equal("Services", services.Text);
            Assert.Contains("testserver", services.Nodes.Cast<TreeNode>().Select(n => n.Text));
        }

        [Fact]
        public void AcceptedLoginListsTheDatabasesOnceAndRefusedOrCancelledNone()
        {
            MainForm form = new MainForm();
            TreeNode accepted = AddServer(form), refused = AddServer(form), cancelled = AddServer(form);
            Select(form, accepted, "sa", "pw");
            Select(form, refused, "sa", "wrong");
            Select(form, cancelled);
            // Selecting the accepted server again must not add its databases a second time.
            Select(form, accepted, "sa", "pw");
            Assert.Equal(1, accepted.Nodes.Cast<TreeNode>().Count(n => n.Text == "Shop"));
            Assert.Empty(refused.Nodes);
            Assert.Empty(cancelled.Nodes);
        }

        [Fact]
        public void DatabaseSelectionShowsTheWholeConnectionString()
        {
            MainForm form = ShopPicked();
            // The catalog comes first, then the data source of the server the database was picked
            // under, then that server's login, even after the other node logged in.
            Assert.Equal("Initial Catalog=Shop;Data Source=" + server.DataSource + ";User ID=sa;Password=pw;", Get<TextBox>(form, "txtConnString").Text);
        }

        [Fact]
        public void SelectSavePathShowsTheFolderPicked()
        {
            MainForm form = new MainForm();
            form.Show();
            Get<FolderBrowserDialog>(form, "folderBrowserDialog1").SelectedPath = Path.GetTempPath();
            Click(form, "btnSavePath", "OK");
            // Both sides drop a trailing slash, so the check passes whether or not the label keeps
            // one.
            Assert.Equal(Path.GetTempPath().TrimEnd('/'), Get<Label>(form, "lblOutPath").Text.TrimEnd('/'));
        }

        [Fact]
        public void GenerateWritesTheSolutionWithOneEntityPerUserTable()
        {
            MainForm form = ShopPicked();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.Equal(new[] { "Generate successfully!" }, Generate(form, folder));

            string project = Path.Combine(folder, "Fabrikam");
            string csproj = File.ReadAllText(Path.Combine(project, "Fabrikam.csproj"));
            // The project GUID must be the same in the .csproj, the .sln entry and the assembly
            // Guid attribute.
            string guid = Regex.Match(csproj, "<ProjectGuid>{(.+)}</ProjectGuid>").Groups[1].Value;
            Assert.Contains("\"Fabrikam\\Fabrikam.csproj\", \"{" + guid + "}\"", File.ReadAllText(Path.Combine(folder, "Fabrikam.sln")));
            Assert.Contains("[assembly: Guid(\"" + guid + "\")]", File.ReadAllText(Path.Combine(project, "Properties", "AssemblyInfo.cs")));
            // AssemblyInfo comes first and the tables follow in name order; the space in "Order
            // Lines" becomes a double underscore, and the view yields no entry.
            Assert.Equal(new[] { "Properties\\AssemblyInfo", "Audit__Log", "Order__Lines", "Products" },
                Regex.Matches(csproj, "<Compile Include=\"(.+)\\.cs\" />").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Equal(new[] { "Audit__Log.cs", "Order__Lines.cs", "Products.cs" }, Directory.GetFiles(project).Select(Path.GetFileName).Where(f => f.EndsWith(".cs")).OrderBy(f => f));
            // Each pair is an attribute line and a property line; the identity key is marked
            // Auto=true, while the composite key gives two Primary attributes without it.
            AssertColumns(project, "Products", "Products", "[Primary(\"ProductID\",Auto=true)]", "int\tProductID", "[Column(\"Name\")]", "string\tName",
                "[Column(\"Stamp\")]", "byte[]\tStamp", "[Column(\"Price\")]", "decimal\tPrice");
            AssertColumns(project, "Order__Lines", "Order Lines", "[Primary(\"OrderID\")]", "int\tOrderID", "[Primary(\"LineNo\")]", "int\tLineNo",
                "[Column(\"Qty\")]", "Double\tQty");
            AssertColumns(project, "Audit__Log", "Audit__Log", "[Primary(\"Entry\")]", "long\tEntry", "[Column(\"Body\")]", "string\tBody");
        }

        [Fact]
        public void GenerateShowsAFailedTableListingOrEntityWriteInsteadOfSuccess()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A directory where Products.cs should go makes the entity write fail.
            Directory.CreateDirectory(Path.Combine(folder, "Fabrikam", "Products.cs"));
            Assert.NotEqual("Generate successfully!", Assert.Single(Generate(ShopPicked(), folder)));
            MainForm form;
            using (StandIn stopped = new StandIn())
            {
                // ShopPicked logs in while the server runs; leaving the using block kills it, so
                // Generate then fails to list the tables.
                form = ShopPicked(stopped);
            }
            // A separate folder keeps the blocking directory above from causing this failure.
            Assert.NotEqual("Generate successfully!", Assert.Single(Generate(form, folder + "-stopped")));
        }

        [Fact]
        public void GenerateWithoutDatabaseOrFolderSaysWhatIsMissing()
        {
            MainForm form = new MainForm();
            form.Show();
            // With neither set, both messages appear, the database one first.
            Assert.Equal(new[] { "Please select a database!", "Please select a output path!" }, Click(form, "btnGenerator", "OK"));
            Get<Label>(form, "lblOutPath").Text = Path.GetTempPath();
            Assert.Equal(new[] { "Please select a database!" }, Click(form, "btnGenerator", "OK"));
        }

        private static void AssertColumns(string project, string entity, string table, params string[] lines)
        {
            string text = File.ReadAllText(Path.Combine(project, entity + ".cs"));
            Assert.Contains("namespace Fabrikam", text);
            Assert.Contains("[Table(\"" + table + "\")]", text);
            Assert.Contains("public class " + entity, text);
            // Keeps attribute lines other than [Table and the property lines, and strips
            // "{get;set;}", leaving type and name separated by a tab.
            Assert.Equal(lines, text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[") && !l.StartsWith("[Table") || l.EndsWith("{get;set;}"))
                .Select(l => l.Replace("{get;set;}", "")));
        }

        [Fact]
        public void GetTypeStringMapsSqlTypesIgnoringCase()
        {
            // GetTypeString is private, so it is invoked by reflection on a fresh form.
            MethodInfo map = typeof(MainForm).GetMethod("GetTypeString", BindingFlags.NonPublic | BindingFlags.Instance);
            MainForm form = new MainForm();
            // "BIGINT" checks that case is ignored, and "geography", a type with no explicit
            // mapping listed, is expected to fall back to string.
            string[,] cases = { { "BIGINT", "long" }, { "nvarchar", "string" }, { "image", "byte[]" }, { "timestamp", "byte[]" }, { "bit", "Boolean" },
                { "smalldatetime", "DateTime" }, { "money", "decimal" }, { "real", "Double" }, { "smallint", "int" }, { "sql_variant", "Object" },
                { "tinyint", "byte" }, { "uniqueidentifier", "Guid" }, { "geography", "string" } };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                Assert.Equal(cases[i, 1], map.Invoke(form, new object[] { cases[i, 0] }));
            }
        }
    }
}
