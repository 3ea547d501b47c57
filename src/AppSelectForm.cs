/*
 * Builds a fixed-size dialog whose list shows the given app instances, with the first one
 * highlighted. OK and Cancel close it with the matching DialogResult, and Enter and Escape press
 * them. A caller fills the list before showing the dialog and reads the highlighted instance
 * afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.Infrastructure;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Диалог выбора приложения, когда их установлено несколько.
	/// </summary>
	public class AppSelectForm : Form
	{
		private ListBox appsList = new ListBox();

		public AppSelectForm()
		{
			this.Text = "Выбор приложения";
			this.ClientSize = new Size(320, 240);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;

			appsList.SetBounds(10, 10, 300, 180);
			// Items are shown by their Id property. If an item has no such property, the list box
			// falls back to the item's ToString text.
			appsList.DisplayMember = "Id";

			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.SetBounds(150, 200, 75, 28);
			okButton.DialogResult = DialogResult.OK;

			Button cancelButton = new Button();
			cancelButton.Text = "Отмена";
			cancelButton.SetBounds(235, 200, 75, 28);
			cancelButton.DialogResult = DialogResult.Cancel;

			this.Controls.AddRange(new Control[] { appsList, okButton, cancelButton });
			this.AcceptButton = okButton;
			this.CancelButton = cancelButton;
		}

		/// <summary>
		/// Приложения для выбора; первое выбрано сразу.
		/// </summary>
		public AppInstanceCollection InstancesForShowing
		{
			set
			{
				appsList.Items.Clear();
				foreach (AppInstance instance in value) appsList.Items.Add(instance);
				// An empty collection leaves nothing selected, so SelectedAppInstance then returns
				// null.
				if (appsList.Items.Count > 0) appsList.SelectedIndex = 0;
			}
		}

		public AppInstance SelectedAppInstance
		{
			get { return appsList.SelectedItem as AppInstance; }
		}
	}
}
