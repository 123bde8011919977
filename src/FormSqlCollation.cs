/*
 * Builds a modal collation choice from an open SQL Server connection. The constructor fills a
 * drop-down list with every collation name the server reports and preselects the server's own, and
 * Collation gives whatever stays selected once the dialog returns.
 */
namespace CustomActions {
	#region using

	using System;
	using System.Data.SqlClient;
	using System.Drawing;
	using System.Windows.Forms;

	#endregion using

	/// <summary>
	/// Asks which collation the new database gets, from those the server knows, with the
	/// server's own chosen.
	/// </summary>
	public class FormSqlCollation : Form {

		#region members

		private ComboBox _collations;
		private Button _ok;
		private Button _cancel;

		#endregion members

		#region constructors

		public FormSqlCollation(SqlConnection conn)
		{
			InitializeComponent();

			// The connection must already be open, and the reader is closed before the second
			// query because a connection serves one open reader at a time.
			SqlCommand cmd = new SqlCommand( "SELECT name FROM ::fn_helpcollations()", conn );
			using( SqlDataReader reader = cmd.ExecuteReader() )
			{
				while( reader.Read() )
				{
					_collations.Items.Add( reader.GetString(0) );
				}
			}

			cmd = new SqlCommand( "SELECT SERVERPROPERTY('Collation')", conn );
			// If the server's collation is not among the listed names, the list stays unselected
			// and Collation gives null.
			_collations.SelectedItem = Convert.ToString( cmd.ExecuteScalar() );
		}

		#endregion constructors

		public string Collation
		{
			get { return (string) _collations.SelectedItem; }
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			Label label = new Label();
			_collations = new ComboBox();
			_ok = new Button();
			_cancel = new Button();
			SuspendLayout();

			label.Text = "Collation of the new Vault database:";
			label.Location = new Point(12, 12);
			label.Size = new Size(376, 20);

			_collations.DropDownStyle = ComboBoxStyle.DropDownList;
			_collations.Location = new Point(12, 36);
			_collations.Size = new Size(376, 21);

			_ok.Text = "OK";
			_ok.DialogResult = DialogResult.OK;
			_ok.Location = new Point(232, 70);

			_cancel.Text = "Cancel";
			_cancel.DialogResult = DialogResult.Cancel;
			_cancel.Location = new Point(313, 70);

			ClientSize = new Size(400, 105);
			Controls.Add(label);
			Controls.Add(_collations);
			Controls.Add(_ok);
			Controls.Add(_cancel);
			AcceptButton = _ok;
			CancelButton = _cancel;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "SQL Server Collation";
			ResumeLayout(false);
		}

		#endregion
	}
}
