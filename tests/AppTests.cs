/*
 * Checks how Synchronizer takes an app and runs its Begin jobs. AnswerDialog arms a Windows Forms
 * timer before a call that shows the app dialog, and the modal dialog's message loop fires its
 * ticks. One AutoResetEvent, set from WorkCompleted, waits out three jobs in turn.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Alnotor.Infrastructure;
using Xunit;

namespace Alnotor.ZalvaVik.Tests
{
	public class AppTests
	{
		/// <summary>
		/// Answers the application dialog once it is shown: picks the row and presses the button.
		/// </summary>
		private static void AnswerDialog(int row, DialogResult result)
		{
			// This timer ticks only while a message loop runs on this thread, so it fires inside
			// the dialog's loop and polls every 100 ms until the dialog appears.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (sender, e) =>
			{
				foreach (Form form in Application.OpenForms)
				{
					if (!(form is AppSelectForm)) continue;
					// Stopping first keeps this timer from also answering a later dialog. The
					// controls are taken by position: the list at 0, OK at 1, the other button at
					// 2.
					timer.Stop();
					((ListBox)form.Controls[0]).SelectedIndex = row;
					((Button)form.Controls[result == DialogResult.OK ? 1 : 2]).PerformClick();
					return;
				}
			};
			timer.Start();
		}

		[Fact]
		public void AppIsTakenByIdOrTheOnlyOneAndAnUnknownIdFails()
		{
			using (WorkFolder work = new WorkFolder())
			{
				// An id with no folder under the storage fails in SelectCurrentApp with this
				// message.
				Assert.Equal("Приложение 'nope' не найдено.", Assert.ThrowsAny<Exception>(() => work.Start("nope")).Message);
				Assert.Equal("demo", work.Start("").SelectApp("").Id);
				Synchronizer sync = new Synchronizer();
				sync.SelectApp(new AppsManager().GetAppInstances(true)[0]);
				Assert.Equal("demo", sync.Connector.GetCurrentApp().Id);
			}
		}

		[Fact]
		public void SeveralAppsAreChosenInTheDialogAndCancelStops()
		{
			using (WorkFolder work = new WorkFolder())
			{
				Directory.CreateDirectory(Path.Combine(work.Root, "Storage/other"));
				// Armed before SelectApp, which blocks in the dialog; row 1 must be "other".
				AnswerDialog(1, DialogResult.OK);
				Assert.Equal("other", new Synchronizer().SelectApp("").Id);

				AnswerDialog(0, DialogResult.Cancel);
				// Cancel makes Start give null rather than throw.
				Assert.Null(work.Start(""));
			}
		}

		[Fact]
		public void BeginCallsWorkOnAThreadAndEndWithWorkCompleted()
		{
			using (WorkFolder work = new WorkFolder())
			{
				work.Write("Storage/demo/Settings.xml", "<AppSettings><DeviceId>TSD-7</DeviceId></AppSettings>");
				work.Write("Upload/Приход_1.csv", "#Document\nName;Finished\nП-1;true\n");
				Synchronizer sync = work.Start();
				// An AutoResetEvent resets after each wait that succeeds, so one event serves all
				// three jobs.
				AutoResetEvent done = new AutoResetEvent(false);
				sync.WorkCompleted += (sender, e) => done.Set();

				sync.BeginGetTerminalId();
				Assert.True(done.WaitOne(10000));
				Assert.Equal("TSD-7", work.Completed.Result);

				sync.BeginUpload();
				Assert.True(done.WaitOne(10000));
				Assert.Equal("Upload", work.Completed.Description);
				Assert.Single(work.Storage().GetDocuments(null, false));

				work.Write("Templates/Download/Приход.csv", "#Document\nName\n");
				sync.BeginDownload();
				Assert.True(done.WaitOne(10000));
				Assert.Null(work.Completed.Result);
				// The exported file takes its name from the document's Name, П-1.
				Assert.True(work.Exists("Download/П-1.csv"));
			}
		}
	}
}
