/*
 * A small fixed dialog with two text lines and a progress bar. Callers set Max, call
 * ResetProgress, then call UpdateProgress once per step, and every text or bar change goes through
 * Repaint.
 */
namespace CustomActions {
	#region using

	using System;
	using System.Drawing;
	using System.Windows.Forms;

	#endregion using

	/// <summary>
	/// Shows the step that runs and how far its script has got. The installer shows it
	/// modeless and has no message loop, so each change repaints at once.
	/// </summary>
	public class FormProgress : Form {

		#region members

		private Label _label;
		private Label _upgradeNote;
		private ProgressBar _progress;

		#endregion members

		#region constructors

		public FormProgress(string title)
		{
			InitializeComponent();
			Text = title;
		}

		#endregion constructors

		#region properties

		public string Label
		{
			get { return _label.Text; }
			set { _label.Text = value; Repaint(); }
		}

		public string UpgradeNote
		{
			get { return _upgradeNote.Text; }
			set { _upgradeNote.Text = value; Repaint(); }
		}

		public int Max
		{
			get { return _progress.Maximum; }
			// Setting Max does not repaint, so the bar shows the new range at the next reset or
			// step.
			set { _progress.Maximum = value; }
		}

		#endregion properties

		#region progress

		public void ResetProgress()
		{
			_progress.Value = _progress.Minimum;
			Repaint();
		}

		public void UpdateProgress()
		{
			// Steps past Maximum are dropped, since a ProgressBar throws when Value exceeds
			// Maximum; with Max 3, a fourth call leaves Value at 3.
			if( _progress.Value < _progress.Maximum )
			{
				_progress.Value++;
			}
			Repaint();
		}

		private void Repaint()
		{
			Refresh();
			Application.DoEvents();
		}

		#endregion progress

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			_label = new Label();
			_upgradeNote = new Label();
			_progress = new ProgressBar();
			SuspendLayout();

			_label.Location = new Point(12, 12);
			_label.Size = new Size(376, 20);

			_upgradeNote.Location = new Point(12, 36);
			_upgradeNote.Size = new Size(376, 20);

			_progress.Location = new Point(12, 64);
			_progress.Size = new Size(376, 23);

			ClientSize = new Size(400, 100);
			Controls.Add(_label);
			Controls.Add(_upgradeNote);
			Controls.Add(_progress);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ResumeLayout(false);
		}

		#endregion
	}
}
